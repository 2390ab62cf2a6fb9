/*
 * Colour map: the average source colour at each of LEVELS lightness levels (HSL L of CoreColor,
 * dark to light), plus the requested colours for those levels.
 * InitSrc / AddSrc(r, g, b) collect source colours; FixSrc builds the map (a level without samples
 * takes the colour interpolated between its nearest filled levels, or the grey of its lightness
 * when there are no samples at all); InitReq clears the requests and AddReq adds one request equal
 * to the fixed source map (the colours are to stay as they are).
 * SaveCore layout (CoreFileData, Int32 little endian):
 *   0  "BRANENO ColorMap" (16 bytes)
 *   16 Int32 LEVELS (16)
 *   20 Int32 number of requests N
 *   24 LEVELS x (R, G, B) bytes: source map
 *   then N x LEVELS x (R, G, B) bytes: requested maps
 */
using System;
using System.Collections.Generic;
using BRANENO.Lib.Color;
using BRANENO.Lib.File;

namespace BRANENO.Lib.ColorMap
{
    public class CoreColorMap
    {
        private const int LEVELS = 16;

        private CoreColor Color = new CoreColor(eCoreColorFlag.COLOR);
        private long[] SumR = new long[LEVELS];
        private long[] SumG = new long[LEVELS];
        private long[] SumB = new long[LEVELS];
        private int[] CountSrc = new int[LEVELS];
        private byte[] Src = new byte[LEVELS * 3];
        private List<byte[]> Req = new List<byte[]>();

        public void InitSrc()
        {
            Array.Clear(SumR, 0, LEVELS);
            Array.Clear(SumG, 0, LEVELS);
            Array.Clear(SumB, 0, LEVELS);
            Array.Clear(CountSrc, 0, LEVELS);
        }

        public void AddSrc(int r, int g, int b)
        {
            Color.SetRgb(r, g, b);
            int level = Color.L * LEVELS / 256;
            SumR[level] += r;
            SumG[level] += g;
            SumB[level] += b;
            CountSrc[level]++;
        }

        public void FixSrc()
        {
            for (int i = 0; i < LEVELS; i++)
            {
                if (CountSrc[i] > 0)
                {
                    SetSrc(i, (int)(SumR[i] / CountSrc[i]), (int)(SumG[i] / CountSrc[i]), (int)(SumB[i] / CountSrc[i]));
                }
            }
            for (int i = 0; i < LEVELS; i++)
            {
                if (CountSrc[i] > 0)
                {
                    continue;
                }
                int lo = i - 1, hi = i + 1;
                while (lo >= 0 && CountSrc[lo] == 0) lo--;
                while (hi < LEVELS && CountSrc[hi] == 0) hi++;
                if (lo < 0 && hi >= LEVELS)
                {
                    int grey = (2 * i + 1) * 256 / (2 * LEVELS);
                    SetSrc(i, grey, grey, grey);
                }
                else if (lo < 0 || hi >= LEVELS)
                {
                    int near = lo < 0 ? hi : lo;
                    SetSrc(i, Src[near * 3], Src[near * 3 + 1], Src[near * 3 + 2]);
                }
                else
                {
                    SetSrc(i,
                        Src[lo * 3] + (Src[hi * 3] - Src[lo * 3]) * (i - lo) / (hi - lo),
                        Src[lo * 3 + 1] + (Src[hi * 3 + 1] - Src[lo * 3 + 1]) * (i - lo) / (hi - lo),
                        Src[lo * 3 + 2] + (Src[hi * 3 + 2] - Src[lo * 3 + 2]) * (i - lo) / (hi - lo));
                }
            }

            void SetSrc(int level, int r, int g, int b)
            {
                Src[level * 3] = (byte)r;
                Src[level * 3 + 1] = (byte)g;
                Src[level * 3 + 2] = (byte)b;
            }
        }

        public void InitReq()
        {
            Req.Clear();
        }

        public void AddReq()
        {
            Req.Add((byte[])Src.Clone());
        }

        public void SaveCore(CoreFileData file)
        {
            file.InitPointer(0);
            file.SetName("BRANENO ColorMap", 16);
            file.SetInt32(LEVELS);
            file.SetInt32(Req.Count);
            file.SetByteArray(Src, Src.Length);
            foreach (byte[] req in Req)
            {
                file.SetByteArray(req, req.Length);
            }
        }
    }
}
