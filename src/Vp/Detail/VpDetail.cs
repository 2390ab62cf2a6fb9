/*
 * Blends each canvas pixel's working colour toward a reference colour stored in the same pixel,
 * weighted by colour distance, an edge value and a per-pixel level. An optional material texture,
 * displaced by two fractal noise fields, can raise a threshold or scale the weight. Exe loads the
 * material by name (cached by Name), seeds the noise from the image ID, and then runs either the
 * colour blend or, for contrast mode 10, Tone. Tone uses the same weighting but darkens toward
 * black. Load reads a .mat file into the single-channel Material bitmap.
 */
using System;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.Noise;
using BRANENO.Lib.File;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Color;
using BRANENO.Vp.Material;

namespace BRANENO.Vp.Detail
{
    public unsafe class VpDetail
    {
        /// <summary>
        /// Offset added to ImageID for seeding. Here, +2 and +3 seed the two noise fields.
        /// </summary>
        const int RandomMagic=997;

        /// <summary>
        /// Values of ContrastMode. Exe also treats 10 as a separate mode that runs Tone instead of
        /// the blend.
        /// </summary>
        public const int CONTRAST_OFF=0;
        public const int CONTRAST_RGB=1;
        public const int CONTRAST_LIGHT=2;

        /// <summary>
        /// Single-channel texture, filled by Load. Exe and Tone read it with wrap-around
        /// coordinates.
        /// </summary>
        CoreBitmapLayer Material = new CoreBitmapLayer(0);
        /// <summary>
        /// Name of the loaded material. Exe reloads only when param.Name differs, and clears it
        /// when a load fails so the next call tries again.
        /// </summary>
        public String Name="";

        CoreColorXYZ Color = new CoreColorXYZ(CoreColorXYZ.Mode.RECT);
        RandomMD Random = new RandomMD();
        FractalNoise NoiseX = new FractalNoise();
        FractalNoise NoiseY = new FractalNoise();
        VpMaterialHeadSt Head;

        /// <summary>
        /// Runs the pass over param.Common.Canvas. With Index 0 no material is used, so any
        /// positive edge weight blends at full strength. With Index above 0 the material and noise
        /// gate the blend.
        /// </summary>
        public void Exe(VpDetailParam param)
        {
            int x,y,l;
            CoreBitmapLayer bitmap = param.Common.Canvas;

            if(param.Index>0)
            {
                if(Name.CompareTo(param.Name)!=0)
                {
                    Name=param.Name;
                    String filename = String.Format("{0}.mat",Name);
                    // A failed load ends the pass with the canvas unchanged.
                    if(Load(param.Common.FileData,filename)==false){Name="";return;}
                }
                // Both noise fields span the canvas with the same fractal dimension
                // (FractalDim/100) but different seeds, so the X and Y displacements differ.
                NoiseX.Setup(param.FractalDim/100.0,255);
                NoiseY.Setup(param.FractalDim/100.0,255);
                NoiseX.New(bitmap.SizeX,bitmap.SizeY,false,param.Common.ImageID+RandomMagic+2);
                NoiseY.New(bitmap.SizeX,bitmap.SizeY,false,param.Common.ImageID+RandomMagic+3);
            }

            Random.Randomize(param.Common.ImageID+RandomMagic);

            param.Common.CancelToken.ThrowIfCancellationRequested();
            // Checked after the cancellation check, so cancellation is honoured before any pixel
            // is touched in either path.
            if(param.ContrastMode==10)
            {
                Tone(param);
                return;
            }

            fixed(byte*dp=&bitmap.Bitmap[0]){fixed(byte* mp=&Material.Bitmap[0]){

                byte* cp;
                int mx,my;
                int r,g,b;
                int cr,cg,cb;
                int x0,y0,z0;
                int x1,y1,z1;
                int x2,y2,z2;
                int x3,y3,z3;
                int dx,dy,dz,dist,edge;
                int ss,pp;
                int level,brush;

                for(y=0;y<bitmap.SizeY;++y)
                {
                    cp = dp + bitmap.GetIndex(0,y,0);
                    for(x=0;x<bitmap.SizeX;++x)
                    {
                        // Pixel layout used here: byte 9 is the level index, byte 7 the edge
                        // input, bytes 5,4,3 the reference R,G,B, and bytes 2,1,0 the working
                        // R,G,B. Only bytes 0 to 2 are written.
                        level = cp[9];
                        r=cp[5];g=cp[4];b=cp[3];
                        Color.SetRgb(r,g,b);x0=Color.H;y0=Color.S;z0=Color.L;
                        x1=Color.X;y1=Color.Y;z1=Color.Z;
                        cr=cp[2];cg=cp[1];cb=cp[0];
                        Color.SetRgb(cr,cg,cb);
                        // Distance is the largest per-axis difference between the two colours in
                        // the converter's X,Y,Z space, with Z weighted by ScaleZ/256. It is capped
                        // at 255 so it can index TblDist.
                        dx=Math.Abs(Color.X-x1);
                        dy=Math.Abs(Color.Y-y1);
                        dz=Math.Abs(Color.Z-z1)*Color.ScaleZ/256;
                        dist=CoreMath.Min(255,CoreMath.Max(dx,CoreMath.Max(dy,dz)));
                        dist=param.TblDist.Tbl[dist];

                        // Both the distance and edge terms are scaled by their focus table at this
                        // level (256 = full). The larger one becomes the blend weight.
                        x3=dist*param.TblDistFocus.Tbl[level]/256;
                        y3=param.TblEdge.Tbl[cp[7]]*param.TblEdgeFocus.Tbl[level]/256;
                        edge=CoreMath.Max(x3,y3);

                        pp=0;
                        ss=256;
                        if(edge>0 && param.Index>0)
                        {
                            // Samples the material at the pixel position shifted by noise times
                            // FractalPower/256, wrapped into the material size. The material value
                            // gives a threshold (TblLevel) and a strength from the inverted value
                            // (TblBrush).
                            mx = CoreMath.Circular(x+param.FractalPower*NoiseX.SmoothGet(x,y)/256,Material.SizeX);
                            my = CoreMath.Circular(y+param.FractalPower*NoiseY.SmoothGet(x,y)/256,Material.SizeY);
                            z2 = mp[Material.GetIndex(mx,my,0)];
                            pp = param.TblLevel.Tbl[z2];
                            ss = param.TblBrush.Tbl[255-z2];
                        }
                        // The weight must exceed the material threshold and is then scaled by the
                        // strength. Without a material, pp is 0 and ss is 256, so the weight
                        // passes unchanged.
                        if(edge>pp)
                        {
                            edge = edge*ss/256;
                            if(edge>0)
                            {
                                if(param.ContrastMode  != CONTRAST_OFF)
                                {
                                    // Light mode remaps only the reference lightness and converts
                                    // back from HSL. Any other non-zero mode remaps R, G and B
                                    // separately through TblContrast.
                                    if(param.ContrastMode==CONTRAST_LIGHT)
                                    {
                                        z0=param.TblContrast.Tbl[z0];
                                        Color.SetHsl(x0,y0,z0);
                                        r=Color.R;g=Color.G;b=Color.B;
                                    }
                                    else // CONTRAST_RGB
                                    {
                                        r=param.TblContrast.Tbl[r];
                                        g=param.TblContrast.Tbl[g];
                                        b=param.TblContrast.Tbl[b];
                                    }
                                }
                                // Linear blend from working toward reference colour by edge/256.
                                // Example: cr 100, r 200, edge 64 gives 100+100*64/256 = 125.
                                cp[2]=(byte)(cr+(r-cr)*edge/256);
                                cp[1]=(byte)(cg+(g-cg)*edge/256);
                                cp[0]=(byte)(cb+(b-cb)*edge/256);
                            }
                        }
                        cp+=bitmap.SizeP;
                    }
                }
            }}
        }

        /// <summary>
        /// Same gating as Exe, with two differences. The distance term is TblDist of the reference
        /// colour's lightness rather than a colour difference. Blending goes toward black, so each
        /// channel drops by edge/256: cr 200 with edge 128 becomes 100.
        /// </summary>
        public void Tone(VpDetailParam param)
        {
            int x,y,l;
            CoreBitmapLayer bitmap = param.Common.Canvas;
            fixed(byte*dp=&bitmap.Bitmap[0])
            {
                fixed(byte* mp=&Material.Bitmap[0]){

                    byte* cp;
                    int mx,my;
                    int r,g,b;
                    int cr,cg,cb;
                    int x1,y1,z1;
                    int x2,y2,z2;
                    int x3,y3,z3;
                    int dist,edge;
                    int ss,pp;
                    int level,brush;

                    for(y=0;y<bitmap.SizeY;++y)
                    {
                        cp = dp + bitmap.GetIndex(0,y,0);
                        for(x=0;x<bitmap.SizeX;++x)
                        {
                            cr=cp[2];cg=cp[1];cb=cp[0];
                            level = cp[9];
                            r=cp[5];g=cp[4];b=cp[3];
                            Color.SetRgb(r,g,b);x1=Color.H;y1=Color.S;z1=Color.L;

                            x3=param.TblDist.Tbl[z1]*param.TblDistFocus.Tbl[level]/256;
                            y3=param.TblEdge.Tbl[cp[7]]*param.TblEdgeFocus.Tbl[level]/256;
                            edge=CoreMath.Max(x3,y3);

                            pp=0;
                            ss=256;
                            if(edge>0 && param.Index>0)
                            {
                                // Material coordinates are multiplied by TblContrast at this level
                                // over 32. A table value of 32 samples 1:1, and 64 samples the
                                // texture at twice the frequency.
                                mx = CoreMath.Circular(x*param.TblContrast.Tbl[level]/32+param.FractalPower*NoiseX.SmoothGet(x,y)/256,Material.SizeX);
                                my = CoreMath.Circular(y*param.TblContrast.Tbl[level]/32+param.FractalPower*NoiseY.SmoothGet(x,y)/256,Material.SizeY);
                                z2 = mp[Material.GetIndex(mx,my,0)];
                                pp = param.TblLevel.Tbl[z2];
                                ss = param.TblBrush.Tbl[255-z2];
                            }
                            if(edge>pp)
                            {
                                edge = edge*ss/256;
                                if(edge>0)
                                {
                                    b = g = r= 0;
                                    cp[2]=(byte)(cr+(r-cr)*edge/256);
                                    cp[1]=(byte)(cg+(g-cg)*edge/256);
                                    cp[0]=(byte)(cb+(b-cb)*edge/256);
                                }
                            }
                            cp+=bitmap.SizeP;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads a .mat file: eleven 32-bit header fields and four bytes (48 bytes in all), then
        /// SizeX*SizeY texture bytes row by row. Head is overwritten even when the sizes are
        /// rejected and false is returned.
        /// </summary>
        public bool Load(CoreFileData file, String filename)
        {
            int x,y;
            if(file.LoadCache(filename)==false){return false;}
            fixed(byte*fp=&file.Data[0])
            {
                file.InitPointer(0);
                Head.Power=file.GetInt32();
                Head.Scale=file.GetInt32();
                Head.Frequency=file.GetInt32();
                Head.Blot=file.GetInt32();
                Head.WaveF=file.GetInt32();
                Head.WaveA=file.GetInt32();
                Head.Thickness=file.GetInt32();
                Head.SizeX=file.GetInt32();
                Head.SizeY=file.GetInt32();
                Head.MinV=file.GetInt32();
                Head.MaxV=file.GetInt32();
                Head.R=file.GetByte();
                Head.G=file.GetByte();
                Head.B=file.GetByte();
                Head.M=file.GetByte();
                // Each side must be 1 to 1023 pixels, and the file must hold the full texture
                // after the 48-byte header.
                if(Head.SizeX>0 && Head.SizeX<1024 && Head.SizeY>0 && Head.SizeY<1024 && Head.SizeX*Head.SizeY<=file.Data.Length-48)
                {
                    Material.Setup(Head.SizeX,Head.SizeY,1);
                    fixed(byte*mp=&Material.Bitmap[0])
                    {
                        byte* cp;
                        // Texture bytes start right after the header and are copied through
                        // GetIndex row starts, so Material's row layout is respected.
                        byte* gp = fp+48;
                        for(y=0;y<Head.SizeY;++y)
                        {
                            cp = mp + Material.GetIndex(0,y,0);
                            for(x=0;x<Head.SizeX;++x)
                            {
                                *cp++ = *gp++;
                            }
                        }
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
