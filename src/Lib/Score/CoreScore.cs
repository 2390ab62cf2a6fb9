/*
 * Stores integers as solid blocks in a bitmap layer and reads them back, one byte per channel of
 * each square block of SizeBlock pixels. A shared cursor moves through three channels per block,
 * then across NumBlockX blocks, then down one row, and SetBlock and GetBlock both advance it. With
 * isCulc true, SetBlock only moves the cursor, so a counting pass followed by SetBlockFinish sizes
 * Layer before a writing pass. A nonzero RvsSeed XORs each byte with a mask from RandomMD, so a
 * read must reset and take bytes in the same order as the write.
 */
#define _USE_SPEED

using System;

using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Noise;

namespace BRANENO.Lib.Score {

public class CoreScore {
  public CoreBitmapLayer Layer;
  private int  NumBlockX;
  private int  SizeBlock;
  private int  NumLayer;
  private int  IndexLayer;
  private int  PosX;
  private int  PosY;
  private int  IndexBlockX;
  private int  IndexBlockY;
  private int  IndexBlockC;
  private int  RvsSeed;
  private RandomMD RvsColorNoise; //!< 色用の逆スクランブル

  //! コンストラクタ
  public CoreScore(){
    RvsColorNoise = new RandomMD();
  }

  //! ブロックのセットアップ
  public void SetupBlock(int numBlockX, int sizeBlock=8, int rvsSeed=0, int numLayer=3, int indexLayer=0, int posX=0, int posY=0){

    // Only stores the parameters; the cursor and the mask stream are reset through the isReset
    // flag of SetBlock or GetBlock.
    NumBlockX = numBlockX;
    SizeBlock = sizeBlock;
    RvsSeed = rvsSeed;
    NumLayer = numLayer;
    IndexLayer = indexLayer;
    PosX = posX;
    PosY = posY;

  }

  //! ブロックへの色の書込
  unsafe public void SetBlock(int value, int byteValue, bool isCulc, bool isReset=false){

    try{
      if (isReset){
        // The writer and the reader must both reset here so their cursors and masks line up.
        IndexBlockX = IndexBlockY = IndexBlockC = 0;
        RvsColorNoise.Randomize((uint)RvsSeed);
      }

      int x, y, n;
      byte     tempByte  = (byte)value;
      short    tempShort = (short)value;
      int      tempInt   = value;

      // byteValue 1, 2 or 4 sets how many bytes of value are stored; 0x1234 with byteValue 2
      // writes 0x34 and then 0x12 on little-endian hardware, each into the next channel.
      for (n = 0; n < byteValue; n++) {
        //逆スクランブル
        if (!isCulc) {
          switch (byteValue) {
            case 1:
              tempByte = (byte)(value & 0xff);
              break;
            case 2:
              tempByte = ((byte*)&tempShort)[n];
              break;
            case 4:
              tempByte = ((byte*)&tempInt)[n];
              break;
            default:
              tempByte = 0;
              break;
          }

          // The mask is drawn only when a byte is actually written, so counting passes leave the
          // stream untouched.
          if (RvsSeed != 0) {
            byte mask = (byte)RvsColorNoise.RandomShift(24);
            tempByte = (byte)(tempByte ^ mask);
          }
          fixed(byte* pDataTop = &Layer.Bitmap[0]){
            for (y = IndexBlockY*SizeBlock; y < (IndexBlockY+1)*SizeBlock; y++) {
              // Each block row starts at its left pixel in channel IndexLayer+IndexBlockC, and
              // pData advances by Layer.SizeP for each pixel.
              byte* pData = pDataTop+Layer.GetIndex(IndexBlockX*SizeBlock, y, IndexLayer+IndexBlockC);
              for (x = IndexBlockX*SizeBlock; x < (IndexBlockX+1)*SizeBlock; x++) {
                *pData = tempByte;
                pData += Layer.SizeP;
              }
            }
          }
        }
        IndexBlockC++;
        // With NumBlockX 4, bytes 0 to 11 fill all three channels of the first four blocks, so
        // byte 12 lands in channel 0 of block (0,1).
        if (IndexBlockC >= 3){
          IndexBlockC = 0;
          IndexBlockX++;
          if (IndexBlockX >= NumBlockX){
            IndexBlockX = 0;
            IndexBlockY++;
          }
        }
      }
    }catch(Exception e){
      // Any exception is printed and not rethrown, and the cursor stays wherever the loop stopped.
      Console.WriteLine(System.String.Format("exception CoreScore::SetBlock:{0}",e.Message));
    }
  }
  //! ブロック処理の2次元レイヤー完了
  public void SetBlockFinish(bool isCulc){
    if (isCulc){
      if (Layer == null){
        Layer = new CoreBitmapLayer(ColorType.Gray);
      }
      int sizeX;
      // Once a second row has begun, the full row width is used. Otherwise the width runs only up
      // to the current block: after 5 bytes with NumBlockX 4 and SizeBlock 8, the cursor is at
      // block 1, giving 16 by 8.
      if (IndexBlockY > 0){
        sizeX = NumBlockX*SizeBlock;
      }else{
        sizeX = (IndexBlockX+1)*SizeBlock;
      }
      int sizeY = (IndexBlockY+1)*SizeBlock;
      Layer.Setup(sizeX, sizeY, NumLayer, false);
    }
  }

  //! ブロックからの色の読込
  unsafe public int GetBlock(CoreBitmapLayer layer, int byteValue, bool isReset=false){

    if (isReset){
      IndexBlockX = IndexBlockY = IndexBlockC = 0;
      RvsColorNoise.Randomize((uint)RvsSeed);
    }

    int n;
    byte     tempByte = 0;
    short    tempShort = 0;
    int      tempInt = 0;
    int      tempColor = 0;
    for (n = 0; n < byteValue; n++) {
      //逆スクランブル
      fixed(byte* pDataTop = &layer.Bitmap[0]){
        // Only the top-left pixel of each block is sampled, offset by PosX and PosY, and the
        // channel is IndexBlockC without IndexLayer.
        tempColor = pDataTop[layer.GetIndex(PosX+IndexBlockX*SizeBlock, PosY+IndexBlockY*SizeBlock, IndexBlockC)];
        if (RvsSeed != 0) {
          byte mask = (byte)RvsColorNoise.RandomShift(24);
          // Masks come in the same order as in SetBlock, so the XOR cancels when the seed and byte
          // sequence match.
          tempColor = (byte)(tempColor ^ mask);
        }
        switch (byteValue){
          case 1:
            tempByte = (byte)tempColor;
            break;
          case 2:
            ((byte*)&tempShort)[n] = (byte)tempColor;
            break;
          case 4:
            ((byte*)&tempInt)[n] = (byte)tempColor;
            break;
        }
      }
      IndexBlockC++;
      if (IndexBlockC >= 3){
        IndexBlockC = 0;
        IndexBlockX++;
        if (IndexBlockX >= NumBlockX){
          IndexBlockX = 0;
          IndexBlockY++;
        }
      }
    }
    int ret;
    switch (byteValue){
      case 1:
        ret = tempByte;
        break;
      case 2:
        // A 2-byte result is sign-extended through short, so a stored 0xFFFF reads back as -1.
        ret = tempShort;
        break;
      case 4:
        ret = tempInt;
        break;
      default:
        ret = 0;
        break;
    }
    return ret;
  }

}
}
