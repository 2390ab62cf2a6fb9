/*
 * Builds and checks numeric registration codes for a serial number. The serial plus MagicA seeds
 * RandomMD, MagicB values are skipped before each digit, and the drawn digits are summed least
 * significant first. CoreSerialRegist uses four code digits in "serial-code" form.
 * CoreSerialRegist8 appends three digits directly and parses eight characters back, and it also
 * saves and loads the text.
 */
using System;
using System.IO;

using BRANENO.Lib.Noise;

/* シリアル番号 */

namespace BRANENO.Lib.RegistApp {

//! 登録番号4桁
public class CoreSerialRegist {
  private int MagicA;        //!< 名前から計算される乱数参照値
  private int MagicB;        //!< 名前から計算される乱数消費値
  private int Code;          //!< 生成された乱数係数
  private RandomMD Random;   //!< 乱数係数

  //! コンストラクタ
  public CoreSerialRegist(int magicA, int magicB){
    MagicA = magicA+1;
    // As in the name key, a non-negative magicB gives 5 to 14 skipped values per digit.
    MagicB = magicB%10+5;
    Random = new RandomMD();
  }
  //! 登録番号の生成 4桁
  public int MakeCode(int x){
    Random.Randomize((uint)(x+MagicA));

    Code = 0;
    int n;
    int prd = 1;
    for (n = 0; n < 4; n++){
      int m;
      for (m = 0; m < MagicB; m++){
        Random.RandomUlong();
      }
      // prd runs 1, 10, 100, 1000, so draws 3, 0, 7, 2 give 2703.
      Code += Random.RandomInt(10)*prd;
      prd *= 10;
    }
    return Code;
  }
  public string MakeCodeText(int x){
    // The code is zero-padded, so serial 42 with code 57 gives "42-0057".
    return System.String.Format("{0}-{1:0000}", x, MakeCode(x));
  }
  //! 登録番号のチェック
  public bool CheckValid(string serial){

    string[] ser = serial.Split(new char[] {'-'});
    if (ser.Length == 2){
      // int.Parse throws on non-numeric parts, and that exception reaches the caller.
      int x = int.Parse(ser[0]);
      int c = int.Parse(ser[1]);
      if (c == MakeCode(x)){
        return true;
      }
    }
    return false;
  }

}

//! シリアル番号8桁、登録番号3桁
public class CoreSerialRegist8 {
  private int MagicA; //!< 名前から計算される乱数参照値
  private int MagicB; //!< 名前から計算される乱数消費値
  private int Code;   //!< 生成された乱数係数
  private RandomMD Random;   //!< 乱数係数

  //! コンストラクタ
  public CoreSerialRegist8(int magicA, int magicB){
    MagicA = magicA+1;
    MagicB = magicB%10+5;
    Random = new RandomMD();
  }
  //! 登録番号の生成 3桁
  public int MakeCode(int x){
    Random.Randomize((uint)(x+MagicA));

    Code = 0;
    int n;
    int prd = 1;
    for (n = 0; n < 3; n++){
      int m;
      for (m = 0; m < MagicB; m++){
        Random.RandomUlong();
      }
      Code += Random.RandomInt(10)*prd;
      prd *= 10;
    }
    return Code;
  }
  /// <summary>
  /// No padding is applied to x, so only a five-digit serial yields the eight characters CheckValid
  /// expects; 12345 with code 7 gives "12345007".
  /// </summary>
  public string MakeCodeText(int x){
    return System.String.Format("{0}{1:000}", x, MakeCode(x));
  }
  //! 登録番号のチェック
  public bool CheckValid(string serial){
    if (serial.Length == 8){
      int x = 0;
      int c = 0;
      // TryParse leaves 0 on failure, so an unreadable part is compared as zero.
      int.TryParse(serial.Substring(0,5), out x);
      int.TryParse(serial.Substring(5,3), out c);
      if (c == MakeCode(x)){
        return true;
      }
    }
    return false;
  }
  public bool CheckLoad(string path){
    bool ret = false;
    if (System.IO.File.Exists(path)){
      StreamReader stReader = new StreamReader(path);
      try {
        // Only the first line of the file is checked.
        string tmp = stReader.ReadLine();
        ret = CheckValid(tmp);
      }finally{
        stReader.Close();
      }
    }
    return ret;
  }

  public void Save(string path, string serial){
    StreamWriter stWriter = new StreamWriter(path);
    try{
      stWriter.Write(serial);
    }finally{
      stWriter.Close();
    }
  }

}
}
