/*
 * Stores a brush as three byte layers per pixel, run-length coded, and turns the decoded layers
 * into a scaled brush bitmap. Encode measures each layer's coded size across rows and down
 * columns, keeps the smaller direction per layer in Head, then writes the runs into Data. Load
 * reads a 36-byte header plus Data, and Decode rebuilds the layers into Bitmap. ScaleBrush then
 * combines scaled copies of the three layers into the caller's bitmap. Encode, SaveCore, Load and
 * Decode all take the layers in the same order (DirH, DirT, DirM as channels 0, 1, 2), and the
 * stream can only be read back in that order.
 */
using System;
using System.Windows.Forms;
using BRANENO.Lib.File;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.MathEx;

namespace BRANENO.Vp.Brush
{
    public class VpBrush
    {
        public VpBrushHeadSt Head;
        /// <summary>
        /// Decoded source layers at the stored size: Decode fills channel i from the layer whose
        /// direction is DirH, DirT or DirM for i = 0, 1, 2.
        /// </summary>
        public CoreBitmapLayer Bitmap = new CoreBitmapLayer(2);
        /// <summary>
        /// BitmapM, BitmapT and BitmapH are the scaled copies that ScaleBrush builds from Bitmap
        /// and reads pixel by pixel.
        /// </summary>
        public CoreBitmapLayer BitmapM = new CoreBitmapLayer(2);
        public CoreBitmapLayer BitmapT = new CoreBitmapLayer(2);
        public CoreBitmapLayer BitmapH = new CoreBitmapLayer(2);
        /// <summary>
        /// Run-coded layer stream. Encode resizes it to SizeData+100 bytes and Load to exactly
        /// SizeData bytes, and Decode treats its full length as the readable end.
        /// </summary>
        public Byte[] Data = new Byte[1000];
        /// <summary>
        /// Per-channel value range set by Decode for channels 0 to 2. The fourth slot is never
        /// written here.
        /// </summary>
        public int[] ValMax = new int[4];
        public int[] ValMin = new int[4];

        /// <summary>
        /// Encodes the three layers of bitmap, each masked with mask, into Head and Data. Each
        /// layer costs a two-way measurement followed by one write in the chosen direction.
        /// </summary>
        public unsafe void Encode(CoreBitmapLayer bitmap, int mask)
        {
            int i,l,x,y,z;
            Head.SizeX=bitmap.SizeX;
            Head.SizeY=bitmap.SizeY;
            Head.SizeData=0;
            Head.TextureZoom=100;
            Head.HoleZoom=100;
            // First pass: only sizes are computed, so Head.SizeData is known before Data is
            // resized and written.
            for(i=0;i<3;++i)
            {
                x = CalcXRun(bitmap,i,mask);
                y = CalcYRun(bitmap,i,mask);
                // A zero count means the layer is uniform (CalcXRun and CalcYRun return 0 when
                // every masked value equals the first pixel). Such a layer gets direction 0 and no
                // bytes.
                if((x<=0)||(y<=0))
                {
                    z=0;
                }
                else if(x<=y)
                {
                    // Direction 1 is rows, direction 2 is columns. When the counts tie, rows are
                    // used.
                    z=1;
                    Head.SizeData+=x;
                }
                else
                {
                    z=2;
                    Head.SizeData+=y;
                }
                switch(i)
                {
                    case 0: Head.DirH = z;break;
                    case 1: Head.DirT = z;break;
                    case 2: Head.DirM = z;break;
                }
            }
            // Resized once to the total from the first pass. The extra 100 bytes are headroom
            // beyond the bytes the runs take.
            Array.Resize(ref Data,Head.SizeData+100);
            l=0;
            // Second pass: each layer's runs follow the previous layer's at offset l. This layer
            // order is the order Decode reads back.
            for(i=0;i<3;++i)
            {
                switch(i)
                {
                    case 0: z=Head.DirH;break;
                    case 1: z=Head.DirT;break;
                    default:z=Head.DirM;break;
                }
                if(z != 0)
                {
                    if(z==1)
                    {
                        l+=AddXRun(l,bitmap,i,mask);
                    }
                    else
                    {
                        l+=AddYRun(l,bitmap,i,mask);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the byte count AddXRun would write for layer when coding row by row, or 0 if the
        /// masked layer is uniform. Each row costs a 2-byte run count. A run longer than one pixel
        /// costs 2 bytes and a single pixel costs 1. Example with mask 0xFE: a row of 10,10,10,20
        /// costs 2+2+1 = 5. A row of 300 equal pixels costs 2+2+2 = 6, because runs are capped at
        /// 255 (a 255-run plus a 45-run).
        /// </summary>
        public unsafe int CalcXRun(CoreBitmapLayer bitmap,int layer,int mask)
        {
            bool isVaried = false;
            int x,y,first,gw0,gw1,count,total;
            total=0;
            fixed(byte*br=&bitmap.Bitmap[0])
            {
                byte*cp = br + bitmap.GetIndex(0,0,0);
                // Reference value for the uniformity check; every later pixel of the layer is
                // compared against it.
                first = cp[layer]&mask;
                for(y=0;y<Head.SizeY;++y)
                {
                    cp = br + bitmap.GetIndex(0,y,0);
                    gw0 = gw1 = count = 0;
                    total+=2;
                    // The loop runs one step past the row end with the sentinel value -1, which
                    // never equals a masked byte. That forces the final run of the row to be
                    // counted.
                    for(x=0;x<=Head.SizeX;++x)
                    {
                        if(x < Head.SizeX)
                        {
                            gw1=cp[layer]&mask;
                            if(gw1 != first){isVaried = true;}
                        }
                        else
                        {
                            gw1=-1;
                        }
                        if(x>0)
                        {
                            // A run closes when the value changes or when it reaches 255 pixels,
                            // so the count always fits in the single length byte.
                            if((gw1!=gw0)||(count==255))
                            {
                                if(count>1) total+=2;else total+=1;
                                count=0;
                            }
                        }
                        gw0=gw1;count+=1;
                        cp+=bitmap.SizeP;
                    }
                }
            }
            // Returning 0 for a uniform layer makes Encode store direction 0 with no data.
            if(isVaried==false)total=0;
            return total;
        }
        /// <summary>
        /// Column counterpart of CalcXRun: it walks each column top to bottom, stepping by SizeL
        /// (the stride Decode also uses to move one row down). Costs are the same: 2 bytes per
        /// column plus 1 or 2 bytes per run.
        /// </summary>
        public unsafe int CalcYRun(CoreBitmapLayer bitmap,int layer,int mask)
        {
            bool isVaried = false;
            int x,y,first,gw0,gw1,count,total;
            total=0;
            fixed(byte*br=&bitmap.Bitmap[0])
            {
                byte*cp = br + bitmap.GetIndex(0,0,0);
                first = cp[layer]&mask;
                for(x=0;x<Head.SizeX;++x)
                {
                    cp = br + bitmap.GetIndex(x,0,0);
                    gw0 = gw1 = count = 0;
                    total+=2;
                    for(y=0;y<=Head.SizeY;++y)
                    {
                        if(y < Head.SizeY)
                        {
                            gw1=cp[layer]&mask;
                            if(gw1 != first){isVaried = true;}
                        }
                        else
                        {
                            gw1=-1;
                        }
                        if(y>0)
                        {
                            if((gw1!=gw0)||(count==255))
                            {
                                if(count>1) total+=2;else total+=1;
                                count=0;
                            }
                        }
                        gw0=gw1;count+=1;
                        cp+=bitmap.SizeL;
                    }
                }
            }
            if(isVaried==false)total=0;
            return total;
        }
        /// <summary>
        /// Writes layer as row runs into Data starting at offset and returns the number of bytes
        /// written. This equals what CalcXRun counted for the same inputs, so Encode's offsets and
        /// Head.SizeData stay consistent.
        /// </summary>
        public unsafe int AddXRun(int offset,CoreBitmapLayer bitmap,int layer,int mask)
        {
            int x,y,gw0,gw1,count,runs,l;
            l=offset;
            fixed(byte*br=&bitmap.Bitmap[0],dp=&Data[0])
            {
                for(y=0;y<Head.SizeY;++y)
                {
                    byte*cp = br + bitmap.GetIndex(0,y,0);
                    // Reserves the row's 2-byte run count. It is filled in through np once the
                    // row's runs are known.
                    short*np = (short*)(dp+l);l+=2;
                    gw0 = gw1 = count = runs = 0;
                    for(x=0;x<=Head.SizeX;++x)
                    {
                        if(x < Head.SizeX){gw1=cp[layer]&mask;}else{gw1=-1;}
                        if(x>0)
                        {
                            if((gw1!=gw0)||(count==255))
                            {
                                // Bit 0 of each value byte is the flag: set means a length byte
                                // follows, clear means a single pixel. So the masked value's own
                                // bit 0 is never stored.
                                if(count>1){dp[l++]=(byte)(gw0|0x01);dp[l++]=(byte)count;}
                                else{dp[l++]=(byte)(gw0&0xFE);}
                                runs++;
                                count=0;
                            }
                        }
                        gw0=gw1;count+=1;
                        cp+=bitmap.SizeP;
                    }
                    *np=(short)runs;
                }
            }
            // Bytes appended for this layer, including the per-row counts.
            return l-offset;
        }
        /// <summary>
        /// Column counterpart of AddXRun. Each column gets a 2-byte run count followed by its runs,
        /// walking down by SizeL.
        /// </summary>
        public unsafe int AddYRun(int offset,CoreBitmapLayer bitmap,int layer,int mask)
        {
            int x,y,gw0,gw1,count,runs,l;
            l=offset;
            fixed(byte*br=&bitmap.Bitmap[0],dp=&Data[0])
            {
                for(x=0;x<Head.SizeX;++x)
                {
                    byte*cp = br + bitmap.GetIndex(x,0,0);
                    short*np = (short*)(dp+l);l+=2;
                    gw0 = gw1 = count = runs = 0;
                    for(y=0;y<=Head.SizeY;++y)
                    {
                        if(y < Head.SizeY){gw1=cp[layer]&mask;}else{gw1=-1;}
                        if(y>0)
                        {
                            if((gw1!=gw0)||(count==255))
                            {
                                if(count>1){dp[l++]=(byte)(gw0|0x01);dp[l++]=(byte)count;}
                                else{dp[l++]=(byte)(gw0&0xFE);}
                                runs++;
                                count=0;
                            }
                        }
                        gw0=gw1;count+=1;
                        cp+=bitmap.SizeL;
                    }
                    *np=(short)runs;
                }
            }
            return l-offset;
        }

        /// <summary>
        /// Rebuilds the three layers from Head and Data into Bitmap, then scales them into
        /// brushBitmap. Returns false on an empty header, or if the stream ends early, or if a run
        /// would pass the row or column end. In those cases brushBitmap is not built.
        /// </summary>
        public unsafe bool Decode(CoreBitmapLayer brushBitmap,int diagonal,int minLength)
        {
            // A stream with SizeData 0 (all layers uniform) is rejected here as well.
            if((Head.SizeData<=0)||(Head.SizeX<=0)||(Head.SizeY<=0)){return false;}
            Bitmap.Setup(Head.SizeX,Head.SizeY,3);
            int i,y,z,l,x;
            int code,loop,type,gw;

            fixed(byte*mp=&Bitmap.Bitmap[0])
            {
                fixed(byte*fp=&Data[0])
                {
                    byte* cp = mp + Bitmap.GetIndex(0,0,0);
                    byte* gp = fp;
                    // Every read below is checked against ep, so a short or damaged Data array
                    // makes Decode return false rather than read past its end.
                    byte* ep = fp + Data.Length;
                
                    for(i=0;i<3;++i)
                    {
                        switch(i)
                        {
                            case 0: type=Head.DirH;break;
                            case 1: type=Head.DirT;break;
                            default:type=Head.DirM;break;
                        }
                        // Reset per layer. A layer with direction 0 reads no runs and leaves 0 and
                        // 255 in place.
                        ValMax[i]=0;
                        ValMin[i]=255;
                        if(type != 0)
                        {
                            if(type==1)
                            {
                                for(y=0;y<Head.SizeY;++y)
                                {
                                    cp = mp + Bitmap.GetIndex(0,y,0);
                                    // Each row starts with its 2-byte run count, read from gp as a
                                    // short.
                                    if(ep-gp<2){return false;}
                                    code=*((short*)gp);gp+=2;
                                    z=0;
                                    for(l=0;l<code;++l)
                                    {
                                        if(gp>=ep){return false;}
                                        gw=*gp++;
                                        if((gw&0x01)!=0)
                                        {
                                            if(gp>=ep){return false;}
                                            loop=*gp++;
                                        }
                                        else
                                        {
                                            loop=1;
                                        }
                                        // A run longer than the space left in the row makes the
                                        // stream invalid.
                                        if(loop>Head.SizeX-z){return false;}
                                        // Sets bit 0 on every value, because the encoder used that
                                        // bit as the run flag. Zero stays zero: stored 0x80
                                        // decodes to 0x81, and stored 0x00 decodes to 0x00.
                                        gw|=0x01;
                                        if(gw==0x01){gw=0x00;}
                                        for(x=z;x<z+loop;++x)
                                        {
                                            cp[i]=(byte)gw;
                                            cp+=Bitmap.SizeP;
                                        }
                                        z+=loop;
                                        CoreMath.MinLimit(ref ValMax[i],gw);
                                        CoreMath.MaxLimit(ref ValMin[i],gw);
                                    }
                                }
                            }
                            else
                            {
                                // Direction 2: same format per column, filling downward by SizeL
                                // and bounded by SizeY.
                                for(x=0;x<Head.SizeX;++x)
                                {
                                    cp = mp + Bitmap.GetIndex(x,0,0);
                                    if(ep-gp<2){return false;}
                                    code=*((short*)gp);gp+=2;
                                    y=0;
                                    for(l=0;l<code;++l)
                                    {
                                        if(gp>=ep){return false;}
                                        gw=*gp++;
                                        if((gw&0x01)!=0)
                                        {
                                            if(gp>=ep){return false;}
                                            loop=*gp++;
                                        }
                                        else
                                        {
                                            loop=1;
                                        }
                                        if(loop>Head.SizeY-y){return false;}
                                        gw|=0x01;
                                        if(gw==0x01){gw=0x00;}
                                        for(z=y;z<y+loop;++z)
                                        {
                                            cp[i]=(byte)gw;
                                            cp+=Bitmap.SizeL;
                                        }
                                        y+=loop;
                                        CoreMath.MinLimit(ref ValMax[i],gw);
                                        CoreMath.MaxLimit(ref ValMin[i],gw);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Only reached after all three layers decoded without error.
            ScaleBrush(brushBitmap,diagonal,minLength);
            return true;
        }
    
        /// <summary>
        /// Builds brushBitmap at a size set by diagonal. Channel 1 is texture (128 when DirT is 0).
        /// Channel 2 is the M layer minus the H layer, with a lower bound of 0, or the M layer
        /// alone when DirH is 0. Channel 0 is zero. Texture and hole layers can be scaled larger
        /// than the brush by their zoom factors, then read from their centre.
        /// </summary>
        public unsafe void ScaleBrush(CoreBitmapLayer brushBitmap,int diagonal,int minLength)
        {
            // Integer length of the stored diagonal, kept at least 1 so the divisions below are
            // defined.
            int diagonalSrc = (int)Math.Sqrt((Head.SizeX*Head.SizeX)+(Head.SizeY*Head.SizeY));
            diagonalSrc=CoreMath.Max(diagonalSrc,1);

            int x,y,tw,th,hw,hh,lw,lh;
            int tx,ty,hx,hy,ks,kg;
            // Scales both sides by diagonal/diagonalSrc, which keeps the aspect ratio. Example:
            // 30x40 stored gives diagonalSrc 50, and diagonal 100 gives 60x80 before the limits
            // with minLength and 2 are applied.
            tw=Head.SizeX*diagonal/diagonalSrc;
            th=Head.SizeY*diagonal/diagonalSrc;
            CoreMath.MinLimit(ref tw,minLength);
            CoreMath.MinLimit(ref th,minLength);
            CoreMath.MinLimit(ref tw,2);
            CoreMath.MinLimit(ref th,2);
            // lw and lh are the final brush size. From here tw and th are reused for the texture
            // copy.
            lw=tw;lh=th;
            brushBitmap.Setup(tw,th,3);
            BitmapM.Setup(tw,th,1);
            // The last argument of the three CopyCubic calls is 2, 1 and 0, matching the channels
            // Decode filled for DirM, DirT and DirH.
            BitmapM.CopyCubic(Bitmap,1,0,null,2);
            // A zero width marks the texture or hole layer as absent. The pixel loop then skips
            // that layer.
            tw=th=hw=hh=0;
            if(Head.DirT!=0)
            {
                // Zoom 0 keeps the stored size, zoom 100 gives the brush size, and larger values
                // enlarge past it. Example: SizeX 30, lw 60, zoom 150 gives 30+30*150/100 = 75.
                tw=Head.SizeX+((lw-Head.SizeX)*Head.TextureZoom/100);
                th=Head.SizeY+((lh-Head.SizeY)*Head.TextureZoom/100);
                CoreMath.MinLimit(ref tw,lw);
                CoreMath.MinLimit(ref th,lh);
                BitmapT.Setup(tw,th,1);
                BitmapT.CopyCubic(Bitmap,1,0,null,1);
            }
            if(Head.DirH!=0)
            {
                hw=Head.SizeX+((lw-Head.SizeX)*Head.HoleZoom/100);
                hh=Head.SizeY+((lh-Head.SizeY)*Head.HoleZoom/100);
                CoreMath.MinLimit(ref hw,lw);
                CoreMath.MinLimit(ref hh,lh);
                BitmapH.Setup(hw,hh,1);
                BitmapH.CopyCubic(Bitmap,1,0,null,0);
            }
            // Centres the brush-sized window in the larger copy. In the example above, (75-60)/2 =
            // 7.
            tx = (tw-lw)/2;
            ty = (th-lh)/2;
            hx = (hw-lw)/2;
            hy = (hh-lh)/2;

            int rc = brushBitmap.SizeP;
            int rt = BitmapT.SizeP;
            int rh = BitmapH.SizeP;
            int rm = BitmapM.SizeP;

            fixed(byte*brush=&brushBitmap.Bitmap[0],bm=&BitmapM.Bitmap[0],bt=&BitmapT.Bitmap[0],bh=&BitmapH.Bitmap[0])
            {
                byte*cpc,cpm,cpt,cph;
                // Null until set. They are still stepped each pixel but only read when the
                // matching width is positive.
                cpt=cph=(byte*)0;
                for(y=0;y<lh;++y)
                {
                    cpc = brush+brushBitmap.GetIndex(0,y,0);
                    cpm = bm+BitmapM.GetIndex(0,y,0);
                    if(tw > 0)cpt=bt+BitmapT.GetIndex(tx,ty+y,0);
                    if(hw > 0)cph=bh+BitmapH.GetIndex(hx,hy+y,0);
                    // Each output pixel gets channel 0 = 0, channel 1 = kg and channel 2 = ks.
                    for(x=0;x<lw;++x)
                    {
                        if(tw>0){kg=*cpt;}else{kg=128;}
                        if(hw>0)
                        {
                            // The hole value is subtracted from the M value and the result limited
                            // against 0, so the hole can only cut into the M value.
                            ks=(*cpm)-(*cph);CoreMath.MinLimit(ref ks,0);
                        }
                        else
                        {
                            ks=*cpm;
                        }
                        *cpc=0;cpc[1]=(byte)kg;cpc[2]=(byte)ks;
                        cpc+=rc;cpm+=rm;cpt+=rt;cph+=rh;
                    }
                }
            }
        }
        /// <summary>
        /// Reads a brush file through the file cache and decodes it at the requested size. The
        /// header is nine 32-bit fields (36 bytes) and is followed by SizeData bytes of runs.
        /// </summary>
        public bool Load(CoreFileData file,String filename,CoreBitmapLayer bitmap,int diagonal,int minLength)
        {
            if(file.LoadCache(filename)==false){return false;}
            file.InitPointer(0);
            Head.SizeData=file.GetInt32();
            Head.SizeX=file.GetInt32();
            Head.SizeY=file.GetInt32();
            Head.DirH=file.GetInt32();
            Head.DirT=file.GetInt32();
            Head.DirM=file.GetInt32();
            // Seventh header field is read and discarded. SaveCore writes 0 there.
            file.GetInt32();
            Head.TextureZoom=file.GetInt32();
            Head.HoleZoom=file.GetInt32();

            // SizeData must be non-negative, fit in the file after the header and stay under one
            // million. Otherwise nothing is copied and false is returned.
            if(Head.SizeData>=0 && Head.SizeData<=file.Size-36 && Head.SizeData<(1000*1000))
            {
                Array.Resize(ref Data,Head.SizeData);
                Array.Copy(file.Data,36,Data,0,Head.SizeData);
                return Decode(bitmap,diagonal,minLength);
            }
            return false;
        }
        /// <summary>
        /// Writes the same 36-byte header layout that Load reads, followed by the first
        /// Head.SizeData bytes of Data.
        /// </summary>
        public void SaveCore(CoreFileData filedata)
        {
            filedata.InitPointer(0);
            filedata.SetInt32(Head.SizeData);
            filedata.SetInt32(Head.SizeX);
            filedata.SetInt32(Head.SizeY);
            filedata.SetInt32(Head.DirH);
            filedata.SetInt32(Head.DirT);
            filedata.SetInt32(Head.DirM);
            filedata.SetInt32(0);
            filedata.SetInt32(Head.TextureZoom);
            filedata.SetInt32(Head.HoleZoom);
            filedata.SetByteArray(Data,Head.SizeData,0);
        }
    }
}
