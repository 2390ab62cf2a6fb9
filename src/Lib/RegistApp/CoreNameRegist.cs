/*
 * Derives a registration key from a user name and checks keys by rebuilding them. A hash of the
 * trimmed name plus MagicA seeds RandomMD, MagicB values are skipped before each of Digit draws,
 * and each draw picks one character of Words. CheckValid accepts a key built from either
 * MakeHashCode or string.GetHashCode. Save and CheckLoad keep the name and key as the first two
 * lines of a file.
 */
using System;
using System.IO;
using System.Text;

using BRANENO.Lib.Noise;

/* 名前と登録番号 */

namespace BRANENO.Lib.RegistApp {

public class CoreNameRegist {
  private const string Words = "1528304679";    //!< 表示する文字

  private int  Decimal = CoreNameRegist.Words.Length; //!< 文字数

  private int  Digit;             //!< 桁数
  private int MagicA;             //!< 名前から計算される乱数参照値
  private int MagicB;             //!< 名前から計算される乱数消費値
  private RandomMD  Random;       //!< 乱数係数 
 
  //! コンストラクタ
  public CoreNameRegist(int digit, int magicA, int magicB) {
    Digit  = digit;
    MagicA = magicA+1;
    // For non-negative magicB this skips 5 to 14 values per character; magicB 23 gives 8.
    MagicB = magicB%10+5;
    Random = new RandomMD();
  }

  //! 登録コードの生成
  public string MakeKey(string name, bool isBoth32){
    int org;

    if (isBoth32){
      org = MakeHashCode(name.Trim());
    }else{
      org = name.Trim().GetHashCode();
    }

    // MakeHashCode reseeds Random itself, so this seed must be set after the hash is taken.
    Random.Randomize((uint)(org+MagicA));

    string newKey = "";

    for (int n = 0; n < Digit; n++){
      for (int m = 0; m < MagicB; m++){
        Random.RandomUlong();
      }
      int dns = Random.RandomInt(Decimal);

      newKey +=  CoreNameRegist.Words.Substring(dns,1);
    }

    return newKey;
  }

  //! 登録番号のチェック
  public bool CheckValid(string name, string key){

    if (0 == System.String.Compare(MakeKey(name.Trim(), true), key.Trim()))
      return true;
    if (0 == System.String.Compare(MakeKey(name.Trim(), false), key.Trim()))
      return true;
    return false;
  }
  public void Save(string path, string name, string key){
    StreamWriter stWriter = new StreamWriter(path);
    try{
      stWriter.Write(name.Trim());
      stWriter.Write("\r\n");
      stWriter.Write(key.Trim());
    }finally{
      stWriter.Close();
    }
  }
  public bool CheckLoad(string path){
    bool ret = false;
    if (System.IO.File.Exists(path)){
      string[] buff = new string[2];
      StreamReader stReader = new StreamReader(path);
      try {
        for (int n = 0; n < 2; n++){
          if (!stReader.EndOfStream){
            buff[n] = stReader.ReadLine();
          }
        }
        // Only the first two lines count; anything after them is ignored.
        ret = CheckValid(buff[0],buff[1]);
      }finally{
        stReader.Close();
      }
    }
    return ret;
  }

  //! テキストからハッシュの生成
  public int MakeHashCode(string text){

    byte[] buff = Encoding.ASCII.GetBytes(text.Trim());

    int result = MagicA;
    for (int n = 0; n < buff.Length; n++){
      // Each byte reseeds the generator on its own, so each value XORed into result depends only
      // on that byte and MagicA.
      Random.Randomize((uint)(buff[n]+MagicA));
      result = result ^ (int)Random.RandomUlong();
    }

    return result;
  }

}
}
