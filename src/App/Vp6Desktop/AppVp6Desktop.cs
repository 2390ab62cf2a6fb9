/*
 * Keeps the desktop app's state for a rack of painter slots and drives the VpBase painting engine
 * over it. Rack positions map to physical slots through SettingApp.RackIndexSlot; each slot has a
 * status, a painter index, request values, a signature flag and a Slot{n} folder under the app
 * data path. Settings are persisted with BinaryFormatter, and loading is restricted by
 * SettingBinder. SetupVpCache must run before SetupOverrideVpCache: it records the cache count and
 * size after the embedded resources, so each later rebuild can rewind to that point and reload
 * slot files. ExeVp builds a VpSettingSt from the selected slot, paints into LayerPaint and may
 * then stamp the signature and the Otameshi mark, while Cancel stops a run through its token.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.BitmapDT;
using BRANENO.Lib.Table;
using BRANENO.Lib.Signature;
using BRANENO.Lib.ControlDT;
using BRANENO.Vp.Base;
using BRANENO.Vp.Score;
using BRANENO.Vp.Proc;

namespace BRANENO.App.Vp6Desktop
{
    //
    // Vp6Desktop
    //
    public class AppVp6Desktop
    {
        // definition
        public const int VersionSetting = 1;
        public const int RegistDigit = 8;
        public const int RegistMagicA = 672;
        public const int RegistMagicB = 2;
        public const int RegistOffsetPlugin = 7;

        // Enum
        public enum SLOT_STATUS
        {
            /// <summary>
            /// Slot with no painter attached; SlotAdd takes the first slot found in this state, and
            /// SlotDelete returns slots to it.
            /// </summary>
            Empty = 0,
            /// <summary>
            /// Slot bound to a built-in painter through SlotIndexPainter; it uses asset banners and
            /// runs without an "_OR" override unless IsScoreEditing is set.
            /// </summary>
            Regular = 1,
            /// <summary>
            /// Slot with painter index -1 whose banners come from Title_OR.png and Info_OR.png
            /// through Manager, and which always runs under the "Slot{n}_OR" override.
            /// </summary>
            Score = 2
        }
        
        /// <summary>
        /// Size of every per-slot array, and the number of Slot1..Slot32 folders that InstallSlot
        /// creates.
        /// </summary>
        public const int MaxSlot = 32;                          // スロット最大数
        /// <summary>
        /// InstallSlot fills slots 0..15 with painters 0..15, and painter indices are clamped to
        /// 0..15 before use.
        /// </summary>
        public const int MaxPainter = 16;                       // 通常ペインター数
        public const int MaxMaterial = 20;                      // 素材の最大值
        /// <summary>
        /// SlotDelete refuses to remove an entry when only this many remain, so deleting can never
        /// empty the rack.
        /// </summary>
        public const int MinRack = 1;

        /// <summary>
        /// Capacity of FocusRect, FocusRectWork and FocusRotation; loops index them up to
        /// NumberOfFocusRect, so that count must not exceed this.
        /// </summary>
        public const int MaxFocusRect = 8;
        public const int MaxDoneMessage = 4;
        public const int IndexDoneMessageRecipe = 0;

        // property
        public string PathAppData;
        /// <summary>
        /// Serialized settings object; LoadSetting replaces the whole instance when the stored
        /// version matches.
        /// </summary>
        public Vp6DesktopSetting SettingApp;
        /// <summary>
        /// Indexed by rack position, not by slot; LoadVpBanner disposes the old bitmap before
        /// storing a new one, and an entry stays null until a banner file is found.
        /// </summary>
        public Bitmap[] RackSign;
        public Bitmap[] RackCard;
        /// <summary>
        /// When null, both PutOtameshiMark and the Otameshi part of SetupSignAndSeal do nothing.
        /// </summary>
        public Bitmap BitmapOtameshi;
        /// <summary>
        /// Source layer; ExeVp reshapes LayerPaint to its size on every run before painting.
        /// </summary>
        public CoreBitmapLayer LayerMotif;
        public CoreBitmapLayer LayerPaint;
        public string MotifName;

        public VpBase Vp;
        /// <summary>
        /// Shared with Manager, so slot procedures and embedded resources are read through the same
        /// FileData cache.
        /// </summary>
        public CoreFileDT File;
        /// <summary>
        /// Replaced at the start of each ExeVp run, so Cancel only reaches the run in progress.
        /// </summary>
        public CancellationTokenSource CancelToken;
        public VpProcScore Manager;
        /// <summary>
        /// Cache count and size taken right after the embedded resources were added;
        /// SetupOverrideVpCache rewinds to these values.
        /// </summary>
        private int NumberOfOverrideCacheStart;
        private int SizeOfOverrideCacheStart;

        /// <summary>
        /// Number of valid entries in the focus arrays; SaveSetting, LoadSetting and ExeVp touch
        /// only this many.
        /// </summary>
        public int NumberOfFocusRect;
        public CoreRect[] FocusRectWork;
        /// <summary>
        /// Stored in units of 0..10000 of the canvas, with y measured from the bottom; ExeVp
        /// converts them into pixel rectangles in FocusRectWork.
        /// </summary>
        public CoreRect[] FocusRect;
        public int[] FocusRotation;
        public TitleInfo TitleData;
        public CoreSignatureDraw SignDraw;
        public CoreSignatureDraw OtameshiDraw;
        public CoreSignatureDraw InfoDraw;
        public CoreSignatureDraw SampleDraw;

        /// <summary>
        /// Re-entry guard for ExeVp; it is cleared at the end of each run, whether the run
        /// finished, was cancelled or threw.
        /// </summary>
        public bool IsWorking;
        /// <summary>
        /// Set only when a run finishes without cancellation or exception, so callers of ExeVpAsync
        /// can tell whether a painting was produced.
        /// </summary>
        public bool IsFinishPaint;
        public bool IsCancel;
        /// <summary>
        /// Switches ExeVp and GetSlotName to the override name and the test view, even for Regular
        /// slots.
        /// </summary>
        public bool IsScoreEditing;

        // private
        private VpSettingSt Setting;
        private VpProcManager.VpProcSt ProcData;
        private CoreRect RectWork;
        private CoreTable Table;
        private int[] ProcCode;

        /// <summary>
        /// Window rectangles copied into SettingApp by SaveSetting and back out of it by
        /// LoadSetting.
        /// </summary>
        public CoreRect WindowMain;
        public CoreRect WindowPainting;
        public int StopProc;
        //
        // 初期化
        //
        public AppVp6Desktop()
        {
            // All Slot{n} folders and the settings paths used by the slot methods are built from
            // this root.
            CoreFileDT.MakePath(out PathAppData, CoreFileDT.LocationType.AppDataRoot);
            SettingApp = new Vp6DesktopSetting();
            RackSign = new Bitmap[ MaxSlot ];
            RackCard = new Bitmap[ MaxSlot ];
            LayerMotif = new CoreBitmapLayer(10);
            LayerPaint = new CoreBitmapLayer(10);

            Vp = new VpBase();
            File = new CoreFileDT();
            Setting = new VpSettingSt();
            // Manager gets the same CoreFileDT as this class, so procedures it loads come from the
            // cache that SetupVpCache fills.
            Manager = new VpProcScore(File,PathAppData);
            ProcData = new VpProcManager.VpProcSt();
            RectWork = new CoreRect();
            Table = new CoreTable();
            ProcCode = new int[17];
            TitleData = new TitleInfo();
            SignDraw = new CoreSignatureDraw();
            OtameshiDraw = new CoreSignatureDraw();

            // InfoDraw and SampleDraw get their own fixed-size 3-channel layers here (300x150 and
            // 100x100), with SignScaleType.Non.
            InfoDraw = new CoreSignatureDraw();
            var layerInfo = new CoreBitmapLayer(10);
            layerInfo.Setup(300,150,3,false);
            InfoDraw.SetupSign(layerInfo,2000,(int)CoreSignatureDraw.SignScaleType.Non,100,100);

            SampleDraw = new CoreSignatureDraw();
            var layerMaterial = new CoreBitmapLayer(10);
            layerMaterial.Setup(100,100,3,false);
            SampleDraw.SetupSign(layerMaterial,2000,(int)CoreSignatureDraw.SignScaleType.Non,100,100);

            // Both focus arrays are filled with objects up front, so LoadSetting and ExeVp can
            // write fields into them without null checks.
            FocusRect = new CoreRect[MaxFocusRect];
            FocusRectWork = new CoreRect[MaxFocusRect];
            for(int i=0;i<MaxFocusRect;i++)
            {
                FocusRect[i] = new CoreRect();
                FocusRectWork[i] = new CoreRect();
            }
            FocusRotation = new int[MaxFocusRect];
            WindowMain = new CoreRect();
            WindowPainting = new CoreRect();
        }

        //
        // Setting保存
        //
        public void SaveSetting(string path)
        {
            Console.WriteLine(string.Format("SaveSetting:{0}",path));
            try
            {
                // Live focus and window rectangles are copied into SettingApp first, because only
                // SettingApp is serialized; entries past NumberOfFocusRect keep whatever they held
                // before.
                SettingApp.NumberOfFocusRect = NumberOfFocusRect;
                for(int i=0;i<NumberOfFocusRect;i++)
                {
                    CoreRectangle.SetRect( ref SettingApp.FocusRect[i], FocusRect[i] );
                    SettingApp.FocusRotation[i] = FocusRotation[i];
                }
                CoreRectangle.SetRect( ref SettingApp.WindowMain, WindowMain );
                CoreRectangle.SetRect( ref SettingApp.WindowPainting, WindowPainting );

                // FileMode.Create truncates an existing file, so the whole settings graph is
                // rewritten on each save.
                BinaryFormatter bf = new BinaryFormatter();
                FileStream fs = new FileStream(path,FileMode.Create,FileAccess.Write);
                bf.Serialize(fs,SettingApp);
                fs.Close();
            }
            catch(Exception e)
            {
                // Failures are only logged, so the caller cannot tell whether the file was
                // written.
                Console.WriteLine(string.Format("SaveSetting exception:{0}",e.Message));
            }
        }

        //
        // Setting読込
        //
        public void LoadSetting(string path)
        {
            Console.WriteLine(string.Format("LoadSetting:{0}",path));
            try
            {
                // When the file is missing, the current SettingApp is kept and InitRequest fills
                // default requests for every slot in the rack.
                if(System.IO.File.Exists(path))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    // SettingBinder decides which types the stream may create; a type it rejects
                    // throws, and the outer catch logs it, leaving SettingApp unchanged.
                    bf.Binder = new SettingBinder();
                    Vp6DesktopSetting setting;
                    using(FileStream fs = new FileStream(path,FileMode.Open,FileAccess.Read))
                    {
                        setting = (Vp6DesktopSetting)bf.Deserialize(fs);
                        fs.Close();
                    }
                    if(setting != null)
                    {
                        // On a version mismatch the loaded object is discarded and the current
                        // settings stay in use; the mismatch is only logged.
                        if(setting.VersionSetting == VersionSetting)
                        {
                            SettingApp = setting;

                            // Copies the stored focus and window rectangles back into the live
                            // fields that ExeVp and SaveSetting read.
                            NumberOfFocusRect = SettingApp.NumberOfFocusRect;
                            for(int i=0;i<NumberOfFocusRect;i++)
                            {
                                CoreRectangle.SetRect( FocusRect[i], SettingApp.FocusRect[i] );
                                FocusRotation[i] = SettingApp.FocusRotation[i];
                            }
                            CoreRectangle.SetRect( WindowMain, SettingApp.WindowMain );
                            CoreRectangle.SetRect( WindowPainting, SettingApp.WindowPainting );
                        }
                        else
                        {
                            Console.WriteLine("VersionSetting不一致");
                        }
                    }
                }
                else
                {
                    InitRequest();
                }

                // Clamps IndexRack to 0..31, the slot capacity rather than NumberOfRack; for
                // example, a stored 40 becomes 31.
                CoreMath.MinMaxLimit(ref SettingApp.IndexRack, 0, AppVp6Desktop.MaxSlot-1);
            }
            catch(Exception e)
            {
                Console.WriteLine(string.Format("LoadSetting exception:{0}",e.Message));
            }
        }

        //
        // Setting読込で許可する型
        //
        private sealed class SettingBinder : SerializationBinder
        {
            /// <summary>
            /// Resolves the name in the form "type, assembly" with Type.GetType; a name that cannot
            /// be resolved throws SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(string.Format("{0}, {1}",typeName,assemblyName));
                if(type == null)
                {
                    throw new SerializationException(string.Format("Unknown type:{0}",typeName));
                }
                Type element = type;
                // Array types are unwrapped down to their element type, so for example int[,] is
                // judged as int and Rect[] as its element class.
                while(element.IsArray){ element = element.GetElementType(); }
                // Accepts primitives, enums, string and any type whose namespace starts with
                // "BRANENO."; generic collections from System namespaces and every other type are
                // rejected.
                if(element.IsPrimitive || element.IsEnum || element == typeof(string) ||
                   (element.Namespace != null && element.Namespace.StartsWith("BRANENO.")))
                {
                    return type;
                }
                throw new SerializationException(string.Format("Type not allowed:{0}",typeName));
            }
        }

        //
        // スロットRequest初期化
        //
        public void InitRequest()
        {
            // 各Slotの初期化
            for(int i=0;i<SettingApp.NumberOfRack;i++)
            {
                // Walks rack positions 0..NumberOfRack-1 and resolves each one to its physical
                // slot.
                int indexSlot = SettingApp.RackIndexSlot[i];
                // For a Score slot this is -1, which reaches the default branch below and gets
                // PaperSmooth.
                int indexPainter = SettingApp.SlotIndexPainter[indexSlot];
                
                // Request entries 1..5 are set to the middle value 50; entry 0 is reserved for the
                // material index set below.
                for(int j=1;j<=5;j++){ SettingApp.SlotRequest[indexSlot,j] = 50; }
                int indexMaterial;
                // Default material per painter; for example, painter 9 gets Washi, painter 13 gets
                // CanvasHemp, and any index outside 0..15 gets PaperSmooth.
                switch(indexPainter)
                {
                    case 0: indexMaterial = (int)VpBase.VP_MATERIAL.PaperMedium; break;
                    case 1: indexMaterial = (int)VpBase.VP_MATERIAL.CanvasMedium; break;
                    case 2: indexMaterial = (int)VpBase.VP_MATERIAL.PaperRough; break;
                    case 3: indexMaterial = (int)VpBase.VP_MATERIAL.PaperSmooth; break;
                    case 4: indexMaterial = (int)VpBase.VP_MATERIAL.PaperPastel; break;
                    case 5: indexMaterial = (int)VpBase.VP_MATERIAL.CanvasCrossed; break;
                    case 6: indexMaterial = (int)VpBase.VP_MATERIAL.PaperRough; break;
                    case 7: indexMaterial = (int)VpBase.VP_MATERIAL.PaperSmooth; break;
                    case 8: indexMaterial = (int)VpBase.VP_MATERIAL.PaperPastel; break;
                    case 9: indexMaterial = (int)VpBase.VP_MATERIAL.Washi; break;
                    case 10: indexMaterial = (int)VpBase.VP_MATERIAL.PaperSmooth; break;
                    case 11: indexMaterial = (int)VpBase.VP_MATERIAL.CanvasCrossed; break;
                    case 12: indexMaterial = (int)VpBase.VP_MATERIAL.CanvasFine; break;
                    case 13: indexMaterial = (int)VpBase.VP_MATERIAL.CanvasHemp; break;
                    case 14: indexMaterial = (int)VpBase.VP_MATERIAL.CanvasLoose; break;
                    case 15: indexMaterial = (int)VpBase.VP_MATERIAL.CanvasFine; break;

                    default: indexMaterial = (int)VpBase.VP_MATERIAL.PaperSmooth; break;
                }
                SettingApp.SlotRequest[indexSlot,0] = indexMaterial;
                // Signature stamping is turned on for each slot touched here.
                SettingApp.SlotSignature[indexSlot] = true;
            }
        }

        //
        // スコア用スロット素材
        //
        public void LoadScoreImage(string assets)
        {
            // Score/ペインター名.png
            for(int i=0;i<AppVp6Desktop.MaxPainter;i++)
            {
                // Picture base for painter i is read from Score\<painter name>.png; a painter
                // whose path cannot be made is skipped.
                var filename = string.Format("Score\\{0}",Vp.GetPainterName(i));
                string path;
                if(CoreFileDT.MakePath(out path,filename,"png",CoreFileDT.LocationType.Assets))
                {
                    var bitmap = new Bitmap(path);
                    var layer = new CoreBitmapLayer(2);
                    layer.Setup(bitmap.Width,bitmap.Height,3);
                    // Channels 0 to 2 are filled with 255 before InputWithAlpha; the other picture
                    // groups below use plain Input with no prefill.
                    layer.Set(255,0);
                    layer.Set(255,1);
                    layer.Set(255,2);
                    CoreBitmapLayerDT.InputWithAlpha(layer,bitmap);
                    Manager.SetupPictBase(i,layer);
                    bitmap.Dispose();
                }
            }

            // Score/c＊.png
            for(int i=0;i<AppVp6Desktop.MaxPainter;i++)
            {
                // Class pictures c0..c15, numbered from zero to match the painter index.
                var filename = string.Format("Score\\c{0}",i);
                string path;
                if(CoreFileDT.MakePath(out path,filename,"png",CoreFileDT.LocationType.Assets))
                {
                    var bitmap = new Bitmap(path);
                    var layer = new CoreBitmapLayer(2);
                    layer.Setup(bitmap.Width,bitmap.Height,3);
                    CoreBitmapLayerDT.Input(layer,bitmap);
                    Manager.SetupPictClass(i,layer);
                    bitmap.Dispose();
                }
            }

            // Score/s＊.png
            for(int i=0;i<8;i++)
            {
                // Suffix pictures s1..s8 are stored at indices 0..7, one less than the number in
                // the file name.
                var filename = string.Format("Score\\s{0}",i+1);
                string path;
                if(CoreFileDT.MakePath(out path,filename,"png",CoreFileDT.LocationType.Assets))
                {
                    var bitmap = new Bitmap(path);
                    var layer = new CoreBitmapLayer(2);
                    layer.Setup(bitmap.Width,bitmap.Height,3);
                    CoreBitmapLayerDT.Input(layer,bitmap);
                    Manager.SetupPictSuffix(i,layer);
                    bitmap.Dispose();
                }
            }

            // Score/a＊.png
            for(int i=0;i<3;i++)
            {
                // Attribute pictures a1..a3 go to indices 0..2.
                var filename = string.Format("Score\\a{0}",i+1);
                string path;
                if(CoreFileDT.MakePath(out path,filename,"png",CoreFileDT.LocationType.Assets))
                {
                    var bitmap = new Bitmap(path);
                    var layer = new CoreBitmapLayer(2);
                    layer.Setup(bitmap.Width,bitmap.Height,3);
                    CoreBitmapLayerDT.Input(layer,bitmap);
                    Manager.SetupPictAtr(i,layer);
                    bitmap.Dispose();
                }
            }

            // Score/p＊.png
            for(int i=0;i<79;i++)
            {
                // Property pictures p1..p79 go to indices 0..78.
                var filename = string.Format("Score\\p{0}",i+1);
                string path;
                if(CoreFileDT.MakePath(out path,filename,"png",CoreFileDT.LocationType.Assets))
                {
                    var bitmap = new Bitmap(path);
                    var layer = new CoreBitmapLayer(2);
                    layer.Setup(bitmap.Width,bitmap.Height,3);
                    CoreBitmapLayerDT.Input(layer,bitmap);
                    Manager.SetupPictProperty(i,layer);
                    bitmap.Dispose();
                }
            }
        }

        //
        // 素材名取出し
        //
        public string GetMaterialName(int index)
        {
            // Turns a VP_MATERIAL index into its name; any unknown index yields "PaperSmooth", the
            // same fallback InitRequest uses.
            switch(index)
            {
                case (int)VpBase.VP_MATERIAL.PaperSmooth: return "PaperSmooth";
                case (int)VpBase.VP_MATERIAL.PaperMedium: return "PaperMedium";
                case (int)VpBase.VP_MATERIAL.PaperRough: return "PaperRough";
                case (int)VpBase.VP_MATERIAL.Washi: return "Washi";
                case (int)VpBase.VP_MATERIAL.PaperPastel: return "PaperPastel";
                case (int)VpBase.VP_MATERIAL.CanvasFine: return "CanvasFine";
                case (int)VpBase.VP_MATERIAL.CanvasMedium: return "CanvasMedium";
                case (int)VpBase.VP_MATERIAL.CanvasLoose: return "CanvasLoose";
                case (int)VpBase.VP_MATERIAL.CanvasCrossed: return "CanvasCrossed";
                case (int)VpBase.VP_MATERIAL.CanvasHemp: return "CanvasHemp";
                case (int)VpBase.VP_MATERIAL.StuccoSmooth: return "StuccoSmooth";
                case (int)VpBase.VP_MATERIAL.StuccoRough: return "StuccoRough";
                case (int)VpBase.VP_MATERIAL.SandFine: return "SandFine";
                case (int)VpBase.VP_MATERIAL.SandRough: return "SandRough";
                case (int)VpBase.VP_MATERIAL.Plaster: return "Plaster";
                case (int)VpBase.VP_MATERIAL.CorkNatural: return "CorkNatural";
                case (int)VpBase.VP_MATERIAL.CorkMarble: return "CorkMarble";
                case (int)VpBase.VP_MATERIAL.WoodSmooth: return "WoodSmooth";
                case (int)VpBase.VP_MATERIAL.WoodRough: return "WoodRough";
                case (int)VpBase.VP_MATERIAL.Stone: return "Stone";
                default: return "PaperSmooth";
            }
        }

        //
        // Vpバナーファイル名取出し
        //
        public string GetVpBannerFilename(int indexPainter)
        {
            // Same Score\<painter>.png file that LoadScoreImage reads as the painter's picture
            // base.
            var basename = string.Format("Score\\{0}.png",Vp.GetPainterName(indexPainter));
            string filename;
            // The result of MakePath is not checked; the path is returned as is, and LoadVpBanner
            // tests whether the file exists before using it.
            CoreFileDT.MakePath(out filename,basename,CoreFileDT.LocationType.Assets);
            return filename;
        }

        //
        // Vp情報ファイル名取出し
        //
        public string GetVpInfoFilename(int indexPainter)
        {
            var basename = string.Format("Score\\{0}_Info.png",Vp.GetPainterName(indexPainter));
            string filename;
            CoreFileDT.MakePath(out filename,basename,CoreFileDT.LocationType.Assets);
            return filename;
        }

        //
        // Vpバナー
        //
        public void LoadVpBanner(int indexRack)
        {
            try
            {
                // Rack position maps to slot and then to painter; for a Score slot the painter
                // index is -1.
                int indexSlot = SettingApp.RackIndexSlot[indexRack];
                int indexPainter = SettingApp.SlotIndexPainter[indexSlot];

                // 中味だけここで初期化しておく
                Manager.InitOverride(indexSlot,indexPainter,Vp.GetPainterName(indexPainter),Vp.GetPainterDescription(indexPainter));

                // Regular slots take banners from the assets, and every other status takes the
                // "_OR" files that Manager locates for the slot.
                String titleName;
                String infoName;
                if(SettingApp.SlotStatus[indexSlot] == SLOT_STATUS.Regular)
                {
                    titleName = GetVpBannerFilename(indexPainter);
                    infoName = GetVpInfoFilename(indexPainter);
                }
                else
                {
                    titleName = Manager.GetSlotFilename("Title_OR.png");
                    infoName = Manager.GetSlotFilename("Info_OR.png");
                }
                // タイトルバナー
                if(System.IO.File.Exists(titleName))
                {
                    // The stored bitmap is a copy and the one loaded from the path is disposed, so
                    // the stored bitmap does not keep the file open through GDI+.
                    var image = new Bitmap(titleName);
                    // When no file exists, the earlier bitmap at this rack position is kept.
                    if(RackSign[indexRack] != null){ RackSign[indexRack].Dispose(); }
                    RackSign[indexRack] = new Bitmap(image);
                    image.Dispose();
                    image = null;
                }
                // 情報バナー
                if(System.IO.File.Exists(infoName))
                {
                    var image = new Bitmap(infoName);
                    if(RackCard[indexRack] != null){ RackCard[indexRack].Dispose(); }
                    RackCard[indexRack] = new Bitmap(image);
                    image.Dispose();
                    image = null;
                }
            }
            catch(Exception e)
            {
                // Errors here go to a message box, while the other methods in this class log to
                // the console.
                MessageBox.Show(string.Format("LoadVpBanner exception:{0}",e.Message));
            }
        }

        //
        // おためし印
        //
        public void PutOtameshiMark(Bitmap bitmap,int scale = 100)
        {
            // Overlays BitmapOtameshi onto the given bitmap at the given scale, and does nothing
            // while no mark image is set.
            if(BitmapOtameshi != null)
            {
                CoreThumbnail.OverwriteBitmap(bitmap,BitmapOtameshi,scale);
            }
        }

        //
        // VpCache準備
        //
        public void SetupVpCache(string assets)
        {
            // Each built-in file is read from a resource in this assembly named "{assets}.{file}".
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            for(int index=0;index<Vp.NumberOfResourceFiles;index++)
            {
                string name = Vp.GetResourceFile(index);
                string key = string.Format("{0}.{1}",assets,name);
                File.LoadResource(myAssembly,key);
                // Cached under the bare file name, which is the key later passed to LoadCache, for
                // example "<painter>.vps".
                File.FileData.AddIntoCache(name);
            }
            // Snapshot taken after the embedded files and before any slot files; if
            // SetupOverrideVpCache runs before this method, both values are 0 and the rewind
            // empties the cache.
            NumberOfOverrideCacheStart = File.FileData.NumberOfCache;
            SizeOfOverrideCacheStart = File.FileData.SizeOfCache;
            SetupOverrideVpCache();
        }

        //
        // 上書きデータCache準備
        //
        public void SetupOverrideVpCache()
        {
            // Rewinds the cache to the snapshot, dropping slot files added by an earlier call, so
            // repeated rebuilds do not stack duplicates.
            File.FileData.NumberOfCache = NumberOfOverrideCacheStart;
            File.FileData.SizeOfCache = SizeOfOverrideCacheStart;

            // 素材Fileを積む
            SetupOverrideVpCacheCore("*.vps"); // スロットProcedure
            SetupOverrideVpCacheCore("*.cmp"); // スロットProgram
            SetupOverrideVpCacheCore("*.brs"); // スロットBrush
            SetupOverrideVpCacheCore("*.mat"); // スロットMaterial
        }

        //
        // 上書きデータCache準備
        //
        private void SetupOverrideVpCacheCore(string ext)
        {
            // Covers only the slots currently in the rack, not all 32 folders.
            for(int i=0;i<SettingApp.NumberOfRack;i++)
            {
                int indexSlot = SettingApp.RackIndexSlot[i];
                // Directory.GetFiles throws when a Slot{n} folder is missing; InstallSlot creates
                // all of them.
                string[] pathes = Directory.GetFiles(string.Format("{0}\\Slot{1}",PathAppData,indexSlot + 1),ext);
                for(int j=0;j<pathes.Length;j++)
                {
                    Console.WriteLine(string.Format("OverrideVpCache: {0} -> {1}",pathes[j],Path.GetFileName(pathes[j])));
                    File.Load(pathes[j]);
                    // Keyed by file name without its folder; this is how ExeVp finds
                    // "{slotName}.vps", for example Slot6_OR.vps.
                    File.FileData.AddIntoCache(Path.GetFileName(pathes[j]));
                }
            }
        }

        //
        // Slotインストール
        //
        public void InstallSlot()
        {
            // Creates or clears all 32 Slot{n} folders and rebuilds the slot tables from scratch.
            for(int i=0;i<MaxSlot;i++)
            {
                string path = string.Format("{0}\\Slot{1}",PathAppData,i + 1);
                if(!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // すでに存在していても項目を取り除くだけ
                else
                {
                    // Existing folders are emptied through SlotDeleteFiles, which deletes only
                    // when the folder's Slot{n}_Base.vps exists.
                    SlotDeleteFiles(i);
                }
                // Slots 0..15 become Regular with painter i at rack position i; slots 16..31
                // become Empty with painter -1.
                if(i < MaxPainter)
                {
                    SettingApp.SlotStatus[i] = SLOT_STATUS.Regular;
                    SettingApp.RackIndexSlot[i] = i;
                    SettingApp.SlotIndexPainter[i] = i;
                }
                else
                {
                    SettingApp.SlotStatus[i] = SLOT_STATUS.Empty;
                    SettingApp.RackIndexSlot[i] = 0;
                    SettingApp.SlotIndexPainter[i] = -1;
                }
                SettingApp.SlotSignature[i] = true;
            }
            // The rack starts with the 16 regular painters, and the first one is selected.
            SettingApp.NumberOfRack = MaxPainter;
            SettingApp.IndexRack = 0;
            // Gives the 16 rack slots their painter's default material and middle request values.
            InitRequest();
        }

        //
        // スロットに対応したペインター名を取得
        //
        public string GetSlotName(int indexRack)
        {
            string name;

            var indexSlot = SettingApp.RackIndexSlot[indexRack];
            // A Regular slot outside score editing is named by its painter; any other case uses
            // the 1-based folder name, for example slot index 5 gives "Slot6".
            if(SettingApp.SlotStatus[indexSlot] == SLOT_STATUS.Regular && IsScoreEditing == false)
            {
                var indexPainter = SettingApp.SlotIndexPainter[indexSlot];
                CoreMath.MinMaxLimit(ref indexPainter,0,15);
                name = Vp.GetPainterName(indexPainter);
            }
            else
            {
                name = string.Format("Slot{0}",indexSlot + 1);
            }
            return name;
        }

        //
        // スロット追加
        //
        public bool SlotAdd(int indexRegularPainter = -1)
        {
            // Returns false when the rack already holds MaxSlot entries.
            if(SettingApp.NumberOfRack < MaxSlot)
            {
                // 未使用の実スロット番号を取得
                int indexSlot;
                // Linear search for the lowest Empty slot; if there is none, the method returns
                // false without changing anything.
                for(indexSlot=0;indexSlot<MaxSlot;indexSlot++)
                {
                    if(SettingApp.SlotStatus[indexSlot] == SLOT_STATUS.Empty)
                    {
                        break;
                    }
                }
                if(indexSlot >= MaxSlot){ return false; }
                Console.WriteLine(string.Format("----------------find empty slot:{0}",indexSlot+1));

                // 最後に追加
                SettingApp.NumberOfRack++;
                // The new slot is appended at the end of the rack and becomes the selected entry.
                SettingApp.IndexRack = SettingApp.NumberOfRack - 1;
                SettingApp.RackIndexSlot[SettingApp.IndexRack] = indexSlot;
                // A painter index of 0 or more makes a Regular slot; the default -1 makes a Score
                // slot with placeholder override names.
                if(indexRegularPainter >= 0)
                {
                    SettingApp.SlotStatus[indexSlot] = SLOT_STATUS.Regular;
                    SettingApp.SlotIndexPainter[indexSlot] = indexRegularPainter;
                    Manager.InitOverride(indexSlot,indexRegularPainter,Vp.GetPainterName(indexRegularPainter),Vp.GetPainterDescription(indexRegularPainter));
                }
                else
                {
                    SettingApp.SlotStatus[indexSlot] = SLOT_STATUS.Score;
                    SettingApp.SlotIndexPainter[indexSlot] = -1;
                    Manager.InitOverride(indexSlot,0,"score","description");
                }
                // 依頼は初期化
                SettingApp.SlotRequest[indexSlot,0] = (int)VpBase.VP_MATERIAL.PaperSmooth;
                // Material becomes PaperSmooth and requests 1..5 the middle value 50, whatever the
                // painter; unlike SlotSet, no override is created or saved here and the cache is
                // not rebuilt.
                for(int j=1;j<=5;j++)
                {
                    SettingApp.SlotRequest[indexSlot,j] = 50; // 依頼->中間
                }
                // 押印署名の初期化
                SettingApp.SlotSignature[indexSlot] = true;
                return true;
            }
            return false;
        }

        //
        // スロット設定
        //
        public void SlotSet(int indexRegularPainter = -1)
        {
            // Re-targets the slot behind the selected rack entry; its position in the rack and its
            // signature flag are left as they are.
            var indexSlot = SettingApp.RackIndexSlot[SettingApp.IndexRack];
            if(indexRegularPainter >= 0)
            {
                SettingApp.SlotStatus[indexSlot] = SLOT_STATUS.Regular;
                SettingApp.SlotIndexPainter[indexSlot] = indexRegularPainter;
                Manager.InitOverride(indexSlot,indexRegularPainter,Vp.GetPainterName(indexRegularPainter),Vp.GetPainterDescription(indexRegularPainter));
                // On the Regular path the override is created and saved, and the override cache is
                // rebuilt so the new slot files are cached.
                Manager.CreateOverride();
                Manager.SaveOverride();
                SetupOverrideVpCache();
            }
            else
            {
                SettingApp.SlotStatus[indexSlot] = SLOT_STATUS.Score;
                SettingApp.SlotIndexPainter[indexSlot] = -1;
                Manager.InitOverride(indexSlot,0,"score","description");
            }
            // 依頼は初期化
            SettingApp.SlotRequest[indexSlot,0] = (int)VpBase.VP_MATERIAL.PaperSmooth;
            for(int j=1;j<=5;j++)
            {
                SettingApp.SlotRequest[indexSlot,j] = 50; // 依頼->中間
            }
        }

        //
        // スロット削除(選択したImageだけが対象、項目１個は残しておく)
        //
        public bool SlotDelete()
        {
            // The rack must keep at least MinRack entries, so deleting the last one returns false.
            if(SettingApp.NumberOfRack > MinRack)
            {
                // Only the selected rack entry is removed; its slot becomes Empty and its folder
                // is cleared, so SlotAdd can reuse it.
                int indexSlot = SettingApp.RackIndexSlot[SettingApp.IndexRack];
                // 取り除くslotは未使用に設定する
                SettingApp.SlotStatus[indexSlot] = SLOT_STATUS.Empty;
                // 関係するスロットフォルダの中身を削除してしまう
                SlotDeleteFiles(indexSlot);
                // ラックのみを詰める
                for(int i=SettingApp.IndexRack;i<(SettingApp.NumberOfRack-1);i++)
                {
                    // Entries after the removed one shift left by one, and the banner of each
                    // shifted position is reloaded to match its new slot.
                    SettingApp.RackIndexSlot[i] = SettingApp.RackIndexSlot[i+1];
                    LoadVpBanner(i);
                }
                SettingApp.NumberOfRack--;
                // Keeps the selection valid; for example, deleting the last of 5 entries at index
                // 4 leaves 4 entries, with index 3 selected.
                CoreMath.MinMaxLimit(ref SettingApp.IndexRack,0,SettingApp.NumberOfRack-1);
                return true;
            }
            return false;
        }

        //
        // スロットのファイル全削除
        //
        private void SlotDeleteFiles(int indexSlot)
        {
            try
            {
                string path = string.Format("{0}\\Slot{1}",PathAppData,indexSlot + 1);
                // Files are deleted only when Slot{n}_Base.vps is present, for example
                // Slot3\Slot3_Base.vps; otherwise the folder is left untouched, and subfolders are
                // never removed.
                if(System.IO.File.Exists(string.Format("{0}\\Slot{1}_Base.vps",path,indexSlot + 1)))
                {
                    string[] pathes = Directory.GetFiles(path);
                    for(int j=0;j<pathes.Length;j++)
                    {
                        System.IO.File.Delete(pathes[j]);
                    }
                }
            }
            catch(Exception e)
            {
                // Failures are logged and the slot tables are updated by the caller all the same.
                Console.WriteLine(string.Format("SlotDeleteFiles exception:{0}",e.Message));
            }
        }

        //
        // スロット順序替え
        //
        public bool SlotOrder(bool isUp)
        {
            // Swaps the selected entry with its neighbour above or below, reloads both banners and
            // moves the selection with the entry.
            int iR = SettingApp.IndexRack;
            int tmp;
            if(isUp)
            {
                if(iR > 0)
                {
                    tmp = SettingApp.RackIndexSlot[iR-1];
                    SettingApp.RackIndexSlot[iR-1] = SettingApp.RackIndexSlot[iR];
                    SettingApp.RackIndexSlot[iR] = tmp;
                    LoadVpBanner(iR-1);
                    LoadVpBanner(iR);
                    SettingApp.IndexRack--;
                    return true;
                }
            }
            else
            {
                // Moving the last entry down, or the first entry up, returns false and changes
                // nothing.
                if(iR < (SettingApp.NumberOfRack-1))
                {
                    tmp = SettingApp.RackIndexSlot[iR+1];
                    SettingApp.RackIndexSlot[iR+1] = SettingApp.RackIndexSlot[iR];
                    SettingApp.RackIndexSlot[iR] = tmp;
                    LoadVpBanner(iR+1);
                    LoadVpBanner(iR);
                    SettingApp.IndexRack++;
                    return true;
                }
            }
            return false;
        }

        //
        // スロット移動
        //
        public bool SlotMove(int indexNew)
        {
            int indexOld = SettingApp.IndexRack;
            // The target must be a valid rack position different from the current one; otherwise
            // the method returns false.
            if(indexNew >= 0 && indexNew < SettingApp.NumberOfRack && indexNew != indexOld)
            {
                int tmp;
                // Moving up shifts the entries in between down by one; for example, [A,B,C,D] with
                // old 3 and new 1 becomes [A,D,B,C].
                if(indexNew < indexOld)
                {
                    tmp = SettingApp.RackIndexSlot[indexOld];
                    for(int i=indexOld;i>indexNew;i--)
                    {
                        SettingApp.RackIndexSlot[i] = SettingApp.RackIndexSlot[i-1];
                    }
                    SettingApp.RackIndexSlot[indexNew] = tmp;
                    for(int i=indexNew;i<=indexOld;i++){ LoadVpBanner(i); }
                }
                else
                {
                    // Moving down shifts the entries in between up by one; for example, [A,B,C,D]
                    // with old 0 and new 2 becomes [B,C,A,D].
                    tmp = SettingApp.RackIndexSlot[indexOld];
                    for(int i=indexOld;i<indexNew;i++)
                    {
                        SettingApp.RackIndexSlot[i] = SettingApp.RackIndexSlot[i+1];
                    }
                    SettingApp.RackIndexSlot[indexNew] = tmp;
                    for(int i=indexOld;i<=indexNew;i++){ LoadVpBanner(i); }
                }
                // The selection follows the moved entry, and only the banners in the affected
                // range were reloaded.
                SettingApp.IndexRack = indexNew;
                return true;
            }
            return false;
        }

        //
        // 押印・署名ベースImageの準備
        //
        public void SetupSignAndSeal(int indexRack)
        {
            // 署名
            CoreBitmapLayer layer = new CoreBitmapLayer(10);
            // The signature comes from the rack's banner bitmap, and its scale, anchor, position,
            // rotation and weight come from Manager.Header, the header of the procedure Manager
            // last loaded.
            if(RackSign[indexRack] != null)
            {
                layer.Setup(RackSign[indexRack].Width,RackSign[indexRack].Height,4);
                CoreBitmapLayerDT.Input(layer,RackSign[indexRack]);
                VpProcManager.VpProcHeaderSt hd = Manager.Header;
                SignDraw.SetupSign(layer,hd.SignatureScale,hd.SignatureTypeAnchor,hd.SignaturePosX,hd.SignaturePosY,hd.SignatureRotation,hd.SignatureWight);
            }
            else
            {
                Console.WriteLine("RackSign[indexRack] == null");
            }

            // おためし印
            if(BitmapOtameshi != null)
            {
                // The same layer object is set up again for the Otameshi image, at its own size.
                layer.Setup(BitmapOtameshi.Width,BitmapOtameshi.Height,4);
                CoreBitmapLayerDT.Input(layer,BitmapOtameshi);
                // A new position is drawn on each call, 3000 plus RandomInt(4000) on each axis, so
                // the mark's place varies between paintings.
                RandomMD random = new RandomMD();
                var px = 3000 + random.RandomInt(4000);
                var py = 3000 + random.RandomInt(4000);
                OtameshiDraw.SetupSign(layer,5000,6,px,py,0,256);
                random = null;
            }
        }

        //
        // indexSlotのプロシジャがおためし状態かどうかを判定する
        //
        public bool IsOtameshi(int indexSlot)
        {
            // The result depends only on SettingApp.IsRegistered being 0; the indexSlot argument
            // takes no part in it.
            return (SettingApp.IsRegistered == 0);
        }

        //
        // Procedureプロシジャ読込
        //
        public void LoadProcedure(int indexPainter)
        {
            // Loads "<painter>.vps" from the file cache into Manager; it expects SetupVpCache to
            // have run.
            string name = Vp.GetPainterName(indexPainter);
            File.FileData.LoadCache(string.Format("{0}.vps",name));
            Manager.LoadSourceCore(File.FileData);
        }

        //
        // Vp処理実行：awaitで呼び出す場合
        //
        public Task ExeVpAsync(int indexRack,bool isMakeAbstract,
            VpBase.OR_TestView testView = VpBase.OR_TestView.Non,
            IProgress<int> progress = null,bool isDrawOtameshi = false,bool isDrawSignSeal = true)
        {
            // Runs ExeVp on the thread pool; because ExeVp catches its own exceptions, the task
            // completes normally even on failure, and IsFinishPaint tells whether a painting was
            // produced.
            return Task.Run(() =>
            {
                ExeVp(indexRack,isMakeAbstract,testView,progress, isDrawOtameshi,isDrawSignSeal);
            });
        }

        //
        // Vp処理実行
        //
        public void ExeVp(int indexRack,bool isMakeAbstract,
                VpBase.OR_TestView testView = VpBase.OR_TestView.Non,
                IProgress<int> progress = null,bool isDrawOtameshi = false,bool isDrawSignSeal = true)
        {
            // A call made while a run is in progress returns at once and paints nothing.
            if(IsWorking){ return; }
            IsWorking = true;
            IsFinishPaint = false;
            IsCancel = false;
            // 再描画の時は押印・署名はフラグが落ちている
            if(!isDrawOtameshi){ isDrawSignSeal = false; }

            try
            {
                // Sized 8, but only entries 1..5 are filled; the others stay 0.
                int[] request = new int[8];
                int indexSlot = SettingApp.RackIndexSlot[indexRack];
                int indexPainter = SettingApp.SlotIndexPainter[indexSlot];
                // Clamps the painter index to 0..15, so a Score slot's -1 becomes 0.
                CoreMath.MinMaxLimit(ref indexPainter,0,15);
                // キャンバス割当
                CoreBitmapLayer layer;
                layer = LayerPaint;
                // LayerPaint is reshaped to LayerMotif's size and is the canvas the engine paints
                // into.
                layer.Setup(LayerMotif);
                string slotName = GetSlotName(indexRack);     // スロット名
                // 上書きを元に戻す
                Vp.SetOverride(null);
                if(SettingApp.SlotStatus[indexSlot] != SLOT_STATUS.Regular || IsScoreEditing)
                {
                    slotName += "_OR";
                    Vp.SetOverride(slotName);
                }

                // テストモード変更
                if(IsScoreEditing)
                {
                    // In editing mode the procedure is not reloaded from the cache, so Manager
                    // keeps what it already holds, and every request is fixed at 50.
                    Vp.OR_TestViewMode = testView;
                    for(int i=1;i<=5;i++){ request[i] = 50; }
                }
                else
                {
                    // スロットのProcedureを呼び出す
                    File.FileData.LoadCache(string.Format("{0}.vps",slotName));
                    // Loads the slot's procedure by name, for example "<painter>.vps" for a
                    // Regular slot or "Slot6_OR.vps" for a Score slot.
                    Manager.LoadSourceCore(File.FileData);
                    Vp.OR_TestViewMode = VpBase.OR_TestView.Non;
                    for(int i=1;i<=5;i++){ request[i] = SettingApp.SlotRequest[indexSlot,i]; }
                }

                // フォーカスRect
                for(int i=0;i<NumberOfFocusRect;i++)
                {
                    // Converts 0..10000 units to pixels and flips y; for example, with a 2000x1000
                    // canvas, (2500,1000)-(5000,4000) becomes x 500..1000 and y 600..900.
                    FocusRectWork[i].x1 = layer.SizeX * FocusRect[i].x1 / 10000;
                    FocusRectWork[i].y1 = layer.SizeY * (10000 - FocusRect[i].y2) / 10000;
                    FocusRectWork[i].x2 = layer.SizeX * FocusRect[i].x2 / 10000;
                    FocusRectWork[i].y2 = layer.SizeY * (10000 - FocusRect[i].y1) / 10000;
                }

                // Vp実行
                CancelToken = new CancellationTokenSource();
                Setting.FileData = File.FileData;
                Setting.Canvas = layer;
                Setting.SizeCanvasX = layer.SizeX;
                Setting.SizeCanvasY = layer.SizeY;
                // チャンネル割当
                Setting.IndexLayerB = 0;
                Setting.IndexLayerG = 1;
                Setting.IndexLayerR = 2;
                // 要約
                Setting.SizeAbstract = Math.Min(400,Math.Max(layer.SizeX,layer.SizeY));
                // 範囲指定
                Setting.Triming = (int)VpBase.AREA_TRIM.Non;
                // Material comes from request entry 0, set by InitRequest, SlotAdd or SlotSet.
                Setting.IndexMaterial = SettingApp.SlotRequest[indexSlot,0];
                Setting.Request = request;
                Setting.NumberOfFocusRect = NumberOfFocusRect;
                Setting.FocusRect = FocusRectWork;
                Setting.FocusRotation = FocusRotation;
                Setting.RequireMakeAbstract = isMakeAbstract;
                Setting.ProcOnDevelop = Manager;
                Setting.Progress = progress;
                Setting.CancelToken = CancelToken.Token;
                // The engine paints into LayerPaint through Setting.Canvas; once it returns,
                // IsCancel decides whether to stamp and finish.
                Vp.Entry(Setting);

                // 途中止めの時は押印・署名・おためし印は中止
                if(!IsCancel)
                {
                    // 押印と署名の配置
                    if(isDrawSignSeal && SettingApp.SlotSignature[indexSlot])
                    {
                        // The signature is drawn only when the caller allows it, which needs
                        // isDrawOtameshi too, and when the slot's signature flag is set.
                        SetupSignAndSeal(indexRack);
                        SignDraw.SetupCanvas(LayerPaint);
                        SignDraw.Draw();
                    }
                    // おためし印の配置
                    if(isDrawOtameshi && IsOtameshi(indexSlot))
                    {
                        // The Otameshi mark is drawn only when asked for and while IsOtameshi
                        // reports true; it uses the position SetupSignAndSeal chose.
                        OtameshiDraw.SetupCanvas(LayerPaint);
                        OtameshiDraw.Draw();
                    }
                    // Reached only on a run that was not cancelled, so a cancelled painting is
                    // never marked finished.
                    IsFinishPaint = true;
                }
            }
            catch(Exception e)
            {
                // Exceptions are only logged, and execution then falls through to clear IsWorking,
                // so a failed run does not block later ones.
                Console.WriteLine(string.Format("exception ExeVp:{0}",e.Message));
            }
            IsWorking = false;
        }

        //
        // Vp処理キャンセル
        //
        public void Cancel()
        {
            // The lock only orders concurrent Cancel calls against each other; ExeVp does not take
            // it.
            lock(this)
            {
                // Further calls do nothing until the next ExeVp resets IsCancel.
                if(!IsCancel)
                {
                    IsCancel = true;
                    // The token is null before the first run; after that it belongs to the latest
                    // run.
                    if(CancelToken != null)
                    {
                        CancelToken.Cancel();
                    }
                }
            }
        }



    }
}
