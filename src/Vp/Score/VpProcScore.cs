/*
 * Converts between a list of image procedures (Procedure[] and Header, reached through
 * VpProcEditor and the static VpProcManager import) and a score picture. The picture is made of
 * gray class boxes holding property boxes with bars, curves or pictures, plus a binary block of
 * all parameters. The constructor builds per-code property definitions and per-class property
 * lists. LoadOverride reads or creates the slot's Base and OR files and snapshots the base into
 * BaseProcedure for change detection. OverrideValue is the shared get/set step: EncodeScore draws
 * with Get, and DecodeScore flood-fills regions, matches pictures and applies values with Set.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using BRANENO.Lib.Argument;
using BRANENO.Lib.BitmapDT;
using BRANENO.Lib.Bitmap;
using BRANENO.Lib.ColorMap;
using BRANENO.Lib.CodeSigning;
using BRANENO.Lib.Directory;
using BRANENO.Lib.File;
using BRANENO.Lib.FileDT;
using BRANENO.Lib.Geometric;
using BRANENO.Lib.MathEx;
using BRANENO.Lib.Noise;
using BRANENO.Lib.Pad;
using BRANENO.Lib.Score;
using BRANENO.Lib.Table;
using BRANENO.Vp.Proc;
using BRANENO.Vp.Brush;
using BRANENO.Vp.Score;
using static BRANENO.Vp.Proc.VpProcManager;
using System.Windows.Forms.VisualStyles;

namespace BRANENO.Vp.Score
{
    /// <summary>
    /// Holds one slot's override state. Decoding writes a gray code into byte 4 and
    /// FlagClass/FlagProperty marks into byte 5 of each BitmapScore pixel, the LayerCode and
    /// LayerFlag positions.
    /// </summary>
    public class VpProcScore : VpProcEditor
    {
        /// <summary>
        /// RSA public key in XML key-value form; MakeScoreHash passes it to
        /// CoreSigning.VerifyDigitalSignature to check Header.CodeSign against the recomputed
        /// Header.ID.
        /// </summary>
        public const string PublicKey = "<RSAKeyValue><Modulus>27YmhmwmVZyQIuKaTMdJhUng5mhQb+vzpIqr4Z7mO6QiOQM7jSR4bUybLMA3nvvaUPnpSLJ9mpNQ//lKS7Qrmufs6Cy3yfYLXgvjErxODBItUPVZmtXrcEfPTL2sa3xGRqaGtL5K3H3RP0KiWgIZJbzQm5l5XOaYCR4jWck5+sk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // ==============================================================
        // 定数定義
        // ==============================================================

        public const int FlagModifiedVolume = 1;
        /// <summary>
        /// Bit values that can be combined in ScoreFlagModified; MakeScoreHash clears that field to
        /// 0.
        /// </summary>
        public const int FlagModifiedTable = 2;
        public const int FlagModifiedBitmap = 4;

        public const int NumberOfPainter = 16;// マジックナンバー（大元の数字）
        public const int NumberOfScoreProcedure = 32;

        /// <summary>
        /// Sizes the arrays indexed by procedure class code (OverridePropertyPict, BitmapPictClass,
        /// TextClass, DetectedInstance, and the counting arrays in TrimProcedureWithScore and
        /// CorrectBrushScalePower), so every procedure code used as such an index must be below 16.
        /// </summary>
        public const int NumberOfBase = 16; // Procedure[]の内、Class=PROC_BASEの数 マジックナンバー（大元の数字）
        public const int NumberOfClass = 16; // Procedure[]の内、Class<>PROC_BASEの数 マジックナンバー（大元の数字）
        public const int NumberOfSuffix = 8; // Procedure[]の内、同じClassの数 マジックナンバー（大元の数字）
        public const int NumberOfAtr = 3; // Procedure[]の内、属性状態数 マジックナンバー（大元の数字）
        /// <summary>
        /// Highest property code: DefineOverride writes 80 rows, codes 0 to 79, which is why the
        /// definition arrays and BitmapPictProperty are allocated with NumberOfProperty + 1
        /// entries.
        /// </summary>
        public const int NumberOfProperty = 79; // Procedure[]の内、タグによって変更を受けている数 マジックナンバー（大元の数字）
        public const int MinIndexProc = 1; // オーバーライドで許される変更区間の最小インデックス （0=PROC_INVALID は不可）
        public const int MaxIndexProc = 15; // オーバーライドで許される変更区間の最大インデックス （16 = PROC_MAX は不可)
        public const int MaxOverrideLevel = 5; // オーバーライドで許される最大レベル（1 - 5)

        public const int ColorFrame = 0;
        public const int ColorSpace = 255;
        public const int ColorBase = 255;
        /// <summary>
        /// Gray fill of a class box (192) and, below, of a property box (116). DecodeScore turns
        /// gray pixels into codes and flood-fills regions of equal code, so these two levels are
        /// what separates a class box from the property boxes drawn inside it.
        /// </summary>
        public const int ColorClass = 192;
        public const int ColorProperty = 116;
        /// <summary>
        /// Bar and table fill color. It is not gray (r, g and b differ), so DecodeScore gives it
        /// code 255 and it never seeds a region, while SearchPropertyVolume counts it as filled.
        /// </summary>
        public const int ColorBar_R = 51;
        public const int ColorBar_G = 153;
        public const int ColorBar_B = 255;
        public const int ColorTable_R = 51;
        public const int ColorTable_G = 153;
        public const int ColorTable_B = 255;
        /// <summary>
        /// Scale of a volume in the score: bars are drawn and read on 0 to 100. It is also the
        /// offset added to table parameters in the binary block, so negative values such as -1 are
        /// written as non-negative numbers.
        /// </summary>
        public const int ValueResolution = 100; // マジックナンバー（大元の数字）

        // バイナリデータエンコード用マジックナンバー
        public const int NumBinaryBlock = 300;
        /// <summary>
        /// Block layout parameters passed to ScoreWriter.SetupBlock by both
        /// SaveProcedureWithBinaryBlock and LoadProcedureWithBinaryBlock; the reader uses the same
        /// values as the writer.
        /// </summary>
        public const int SizeBinaryBlock = 1;
        public const int SeedBinaryBlock = 12345;

        // スコア座標系定義 マジックナンバー（大元の数字）
        public const int ScoreSpace = 5;
        /// <summary>
        /// Pixel sizes of the value layer that GetScoreProperty draws for a volume (128 x 32) and
        /// for a table (128 x 128).
        /// </summary>
        public const int ScoreVolumeSizeX = 128;
        public const int ScoreVolumeSizeY = 32;
        public const int ScoreTableSizeX = 128;
        public const int ScoreTableSizeY = 128;
        /// <summary>
        /// Minimum score width. EncodeScoreLayoutItems and EncodeScoreDrawItems also use it as the
        /// limit for placing a second volume or table on the same row.
        /// </summary>
        public const int ScoreSizeX = 400;

        // ==============================================================
        // メンバ変数
        // ==============================================================

        public enum SCORE_STATUS
        {
            /// <summary>
            /// Inactive means no signature. Active means the signature matches the recomputed ID,
            /// and Modified means a signature is present but does not match. Error is set at the
            /// start of DecodeScore and kept whenever decoding returns before the final hash.
            /// </summary>
            Inactive = 0,
            Active,
            Modified,
            Error,
        }
        public SCORE_STATUS ScoreStatus; // スコアの状態
        /// <summary>
        /// Set by CreateOverride through MakeScoreHash, and by DecodeScore from the decoded header;
        /// DecodeScore empties it first.
        /// </summary>
        public string ScoreID; // スコアの情報（Analyzeで得られた情報）
        public int ScoreFlagModified; // スコアの情報更新（Analyzeで得られた情報）

        public OrSkeleton SkeletonMode; // スコアの開示制限（Analyzeで得られた情報）
        public VpScoreInterface ScoreData;
        public CoreScore ScoreWriter;// スコアリング処理ルーチン

        /// <summary>
        /// Copy of the procedures as loaded from Base.vps. OverrideVolumeCore and OverrideTableCore
        /// compare request slot 1 against it to set data.IsModified, which decides whether a
        /// property is drawn when a score is not full.
        /// </summary>
        public VpProcManager.VpProcSt[] BaseProcedure;
        /// <summary>
        /// Snapshot written by StorePreviousProcedure, which replaces it with a new array sized to
        /// the current count on each call.
        /// </summary>
        public VpProcManager.VpProcSt[] PreviousProcedure;

        /// <summary>
        /// Set by every OverrideValue call with OrFunc.Set, even when no value changed. Cleared by
        /// LoadOverride and after SaveOverride writes OR.vps.
        /// </summary>
        public bool IsOverrideModified;// オーバーライドの全体的な更新

        /// <summary>
        /// Set when the binary block is read during a head-only decode. DecodeScore then skips
        /// TrimProcedureWithScore, so the list read from the block is not trimmed against the class
        /// regions.
        /// </summary>
        public bool IsSkeletonModified;// スケルトンの更新有無

        /// <summary>
        /// Per flow entry, the Procedure[] index that GetScoreProperty passes as IndexBaseProc.
        /// </summary>
        public int[] OverrideProcedureIndex;		// オーバーライドのクラスインデックス
        /// <summary>
        /// Per flow entry, the class code. It selects the property list in OverridePropertyPict and
        /// the class picture drawn for that entry.
        /// </summary>
        public int[] OverrideClassPict;		// オーバーライドのクラスインデックス
        public int[] OverrideClassSuffix;	// OverrideClass[]の同值数インデックス
        public OrType[] OverridePropertyType; // Procedure[]内パラメータタイプ
        public int[] OverridePropertyIndex;   // Procedure[] 内インデックス
        /// <summary>
        /// Per class code, the property codes whose level is at most the one given to
        /// UpdateOverrideLevel, in definition order. This order is the drawing order within each
        /// attribute group.
        /// </summary>
        public int[][] OverridePropertyPict;	// OverrideClass[]に対して、含まれるプロパティ
        /// <summary>
        /// Example: P_LineWidth has 1000 (unsigned, stored 0..1000) and P_FormRect has -100
        /// (signed, stored -100..100).
        /// </summary>
        public int[] OverridePropertyDivide;  // Procedure[] 内プロパティ位置（正なら右方向への量、負なら左方向の量
                                              // 数値の場合、絶対値を最大値とする仕組み）
        public int[] OverridePropertyLevel;   // Procedure[] 内プロパティのレベル

        /// <summary>
        /// Reference pictures. SearchClassPict and SearchPropertyPict look for exact BGR copies of
        /// them inside the score, and EncodeAddClass and EncodeAddProperty stamp them in.
        /// </summary>
        public CoreBitmapLayer[] BitmapPictBase; // ベースエンコード用パターン
        public CoreBitmapLayer[] BitmapPictClass; // 演算クラスエンコード用パターン
        public CoreBitmapLayer[] BitmapPictSuffix; // 演算クラスの接尾エンコード用パターン
        public CoreBitmapLayer[] BitmapPictAtr; // 演算挙動タイプエンコード用パターン
        public CoreBitmapLayer[] BitmapPictProperty; // プロパティ初期値エンコード用パターン
        public string[] TextClass;	// オーバーライドのクラスインデックス
        public string[] TextProperty;// Procedure[] 内プロパティ名称（説明用：暫定）

        /// <summary>
        /// The score picture being encoded or decoded. EncodeScoreLayoutItems reallocates it to the
        /// layout size, and DecodeScore reads from it and writes codes and flags into it.
        /// </summary>
        public CoreBitmapLayer BitmapScore;
        /// <summary>
        /// Scratch layer into which SaveOverrideBrush crops the brush picture before conversion.
        /// </summary>
        public CoreBitmapLayer BitmapOverrideBrush; // ブラシ試行用レイヤー
        /// <summary>
        /// Counters that RegionClassFill resets for each class region and SearchClassPict
        /// increments for each matched picture.
        /// </summary>
        public int[] DetectedPictBase; // ベース検出回数
        public int[] DetectedPictClass; // 演算クラス検出回数
        public int[] DetectedPictSuffix; // 演算クラスの接尾検出回数
        public int[] DetectedPictAtr; // 演算挙動タイプ検出回数
        public int[] DetectedPictProperty; // プロパティ検出回数
        /// <summary>
        /// Per class code, -1 until DecodeScore sees a region of that class, then the number of
        /// such regions in which properties were found. TrimProcedureWithScore deletes wipe and
        /// trace procedures beyond this count.
        /// </summary>
        public int[] DetectedInstance;		// 特定のOverrideClass[]インデックスの数

        /// <summary>
        /// Number of entries in OverrideClassPict and OverrideProcedureIndex that EncodeScore
        /// walks.
        /// </summary>
        public int NumberOfFlow;
        /// <summary>
        /// Brush number that OverrideBitmapCore takes from ParamInt[1,1] of the brush procedure.
        /// SaveOverrideBrush names OR{n}.brs with it, so OverrideBitmapCore must set it first.
        /// </summary>
        public int CurrentSuffixBrush;          // 演算クラスの接尾インデックス（MAX=NumberOfSuffix)
        public OrBitmap CurrentBitmapType; // ビットマップの種類

        public int IndexSlot;       // スロットのインデックス
        public string SlotName;     // スロットのフォルダ名
        public string RegularName;  // スコアのオリジナル名称
        public string RegularInfo;  // スコアのオリジナル情報名称
        public CoreFileDT AppFile;
        /// <summary>
        /// Root for slot files; GetSlotFilename joins it with the slot folder.
        /// </summary>
        public string PathData;     // オーバーライド定義ファイルへの相対フォルダパス

        /// <summary>
        /// Copied from the DecodeScore argument; DecodeClass and OverrideTitleCore read it during
        /// the fills.
        /// </summary>
        protected bool IsDecodeHeadOnly;

        /// <summary>
        /// Set by DecodeClass for the class region being decoded and read by DecodeProperty. They
        /// hold the class code, the 1-based instance number, and the matching Procedure[] index or
        /// -1.
        /// </summary>
        protected int IndexClass;
        protected int SuffixClass;
        protected int IndexProcedure;
        /// <summary>
        /// Stack of scanline seeds for RegionClassFill. It starts with 1000 entries, and
        /// RegionClassFillSearch grows it by 1000 when it is full.
        /// </summary>
        protected int NumberOfClassSeed;
        protected CorePointSt[] ClassSeed;

        /// <summary>
        /// Seed stack shared by RegionPropertyFill and BrushEncodeFill.
        /// </summary>
        protected int NumberOfPropertySeed;
        protected CorePointSt[] PropertySeed;

        protected int IndexBinaryBlockX;
        protected int IndexBinaryBlockY;
        protected int IndexBinaryBlockC;

        public int MutationWight;

        // ==============================================================
        #region コントロール項目

        public const int CodeProp_AgentBanner = 1;
        /// <summary>
        /// Property codes fixed by DefineOverride's row order: 1 is P_HeadBunner, 2 P_HeadInfo, 3
        /// P_HeadSample and 4 P_HeadBinary. OverrideValue switches on them for Bitmap properties,
        /// and DecodeProperty sends code 3 to the first color procedure.
        /// </summary>
        public const int CodeProp_AgentInfo = 2;
        public const int CodeProp_Cmp = 3;
        public const int CodeProp_AgentCode = 4;

        /// <summary>
        /// 52 is the row of P_BrushBitmap and 74 the row of P_DetailBitmap.
        /// </summary>
        public const int CodeProp_Brs = 52;
        public const int CodeProp_Mat = 74;

        /// <summary>
        /// Codes 52 (P_BrushBitmap) to 62 (P_WipeRGB_RGB) are parameters of the PROC_BRUSH
        /// procedure just before a wipe or trace procedure; OverrideValue steps IndexBaseProc back
        /// by one for them.
        /// </summary>
        public const int CodeProp_BrushTop = 52;// マジックナンバー（大元の数字）対象はBrush上限値
        public const int CodeProp_BrushBottom = 62;// マジックナンバー（大元の数字）対象はBrush下限値

        public const int LayerB = 0;	// ビットマップ全体で使用される青成分レイヤー
        public const int LayerG = 1;	// ビットマップ全体で使用される緑成分レイヤー
        public const int LayerR = 2;	// ビットマップ全体で使用される赤成分レイヤー
        public const int LayerA = 3;	// ビットマップ全体で使用される非透明度レイヤー
        public const int LayerCode = 4;	// ビットマップ全体で使用されるコードグレー値レイヤー
        public const int LayerFlag = 5;	// ビットマップ全体で使用されるフラグレイヤー

        /// <summary>
        /// Bits written into pixel byte 5. FlagClass | FlagProperty is 96, the exact value that
        /// SearchPropertyPict and SearchPropertyRect test for.
        /// </summary>
        protected const int FlagClass = 32; // Scoreオブジェクトのフラッグ
        protected const int FlagProperty = 64; // Scoreオブジェクトのプロパティ
        protected const int FlagDone = 128; // Scoreオブジェクトの検出完了

        #endregion // コントロール項目

        // ==============================================================
        #region コンストラクタ／デストラクタ
        public VpProcScore(CoreFileDT appFile, string pathData)
        {
            ScoreID = "";
            AppFile = appFile;
            PathData = pathData;
            ScoreWriter = new CoreScore();
            ScoreData = new VpScoreInterface();
            // Arrays indexed by procedure position are sized PROC_MAX. BaseProcedure and
            // PreviousProcedure entries stay null until they are filled.
            BaseProcedure = new VpProcManager.VpProcSt[PROC_MAX];
            PreviousProcedure = new VpProcManager.VpProcSt[PROC_MAX];
            OverrideProcedureIndex = new int[PROC_MAX];
            OverrideClassPict = new int[PROC_MAX];
            OverrideClassSuffix = new int[PROC_MAX];
            // One extra entry so that property code NumberOfProperty is a valid index.
            OverridePropertyType = new OrType[NumberOfProperty + 1];
            OverridePropertyIndex = new int[NumberOfProperty + 1];
            // Inner arrays are created by DefineOverrideClassInit for the classes that
            // UpdateOverrideLevel lists.
            OverridePropertyPict = new int[NumberOfBase][];
            OverridePropertyDivide = new int[NumberOfProperty + 1];
            OverridePropertyLevel = new int[NumberOfProperty + 1];
            BitmapPictBase = new CoreBitmapLayer[NumberOfBase];
            BitmapPictClass = new CoreBitmapLayer[NumberOfBase];
            BitmapPictSuffix = new CoreBitmapLayer[NumberOfSuffix];
            BitmapPictAtr = new CoreBitmapLayer[NumberOfAtr];
            BitmapPictProperty = new CoreBitmapLayer[NumberOfProperty + 1];
            BitmapScore = new CoreBitmapLayer(10);
            BitmapOverrideBrush = new CoreBitmapLayer(10);
            TextClass = new string[NumberOfBase];
            TextProperty = new string[NumberOfProperty + 1];
            DetectedPictBase = new int[NumberOfBase];
            DetectedPictClass = new int[NumberOfBase];
            DetectedPictSuffix = new int[NumberOfSuffix];
            DetectedPictAtr = new int[NumberOfAtr];
            DetectedPictProperty = new int[NumberOfProperty];
            DetectedInstance = new int[NumberOfBase];

            // Seed stacks start at 1000 points and grow when a fill needs more.
            ClassSeed = new CorePointSt[1000];
            PropertySeed = new CorePointSt[1000];
            MutationWight = PROC_MAX;

            // Must run after the arrays above exist, since it writes into them.
            DefineOverride();
        }

        #endregion // コンストラクタ／デストラクタ


        // ==============================================================
        #region 初期定義

        public void SetupPictBase(int index, CoreBitmapLayer layer)
        {
            // Out-of-range indexes are ignored. The layer is created on first use and then set up
            // from the given layer, so a later call for the same index replaces its contents.
            if ((index >= 0) && (index < NumberOfBase))
            {
                if (BitmapPictBase[index] == null)
                {
                    BitmapPictBase[index] = new CoreBitmapLayer(2);
                }
                BitmapPictBase[index].Setup(layer);
            }
        }

        /// <summary>
        /// SearchClassPict compares every class, suffix and attribute picture over the width and
        /// height of BitmapPictClass[0], so these pictures are expected to share that size.
        /// IsScoreImage also searches for index 0.
        /// </summary>
        public void SetupPictClass(int index, CoreBitmapLayer layer)
        {
            if ((index >= 0) && (index < NumberOfBase))
            {
                if (BitmapPictClass[index] == null)
                {
                    BitmapPictClass[index] = new CoreBitmapLayer(2);
                }
                BitmapPictClass[index].Setup(layer);
            }
        }

        public void SetupPictSuffix(int index, CoreBitmapLayer layer)
        {
            if ((index >= 0) && (index < NumberOfSuffix))
            {
                if (BitmapPictSuffix[index] == null)
                {
                    BitmapPictSuffix[index] = new CoreBitmapLayer(2);
                }
                BitmapPictSuffix[index].Setup(layer);
            }
        }

        public void SetupPictAtr(int index, CoreBitmapLayer layer)
        {
            if ((index >= 0) && (index < NumberOfAtr))
            {
                if (BitmapPictAtr[index] == null)
                {
                    BitmapPictAtr[index] = new CoreBitmapLayer(2);
                }
                BitmapPictAtr[index].Setup(layer);
            }
        }

        /// <summary>
        /// Index i is the picture of property code i + 1: EncodeAddProperty subtracts one and
        /// DecodeProperty adds one. SearchPropertyPict compares all of them over the size of index
        /// 0.
        /// </summary>
        public void SetupPictProperty(int index, CoreBitmapLayer layer)
        {
            if ((index >= 0) && (index < NumberOfProperty))
            {
                if (BitmapPictProperty[index] == null)
                {
                    BitmapPictProperty[index] = new CoreBitmapLayer(2);
                }
                BitmapPictProperty[index].Setup(layer);
            }
        }

        /// <summary>
        /// Fills the property definition rows in order, and the row number is the property code.
        /// Inserting a row shifts every later code, so the CodeProp constants and the ranges in
        /// UpdateOverrideLevel must be changed to match.
        /// </summary>
        public void DefineOverride()
        {
            int indexProp = 0;
            // Row 0 is a placeholder so that real codes start at 1.
            DefineOverrideCore(ref indexProp, "P_Invaild", OrType.Invaild, 0);

            // レベル0
            DefineOverrideCore(ref indexProp, "P_HeadBunner", OrType.Bitmap, 0);
            // Arguments after the name are type, level, the parameter index in the procedure (the
            // ParamInt index for Volume, the table index for Table) and the divide value. Header
            // rows leave the last two at -1 and 0.
            DefineOverrideCore(ref indexProp, "P_HeadInfo", OrType.Bitmap, 0);
            DefineOverrideCore(ref indexProp, "P_HeadSample", OrType.Bitmap, 0);
            DefineOverrideCore(ref indexProp, "P_HeadBinary", OrType.Bitmap, 0);
            // Level 5 rows such as this are above the level 3 used at the end, so
            // UpdateOverrideLevel leaves them out of every class list.
            DefineOverrideCore(ref indexProp, "P_Focus_Focus", OrType.Table, 5, 0, 0);
            DefineOverrideCore(ref indexProp, "P_FocusDiffusion", OrType.Volume, 5, 1, 50);
            DefineOverrideCore(ref indexProp, "P_ColorMaster", OrType.Volume, 1, 1, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_ColorTone", OrType.Volume, 2, 2, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_ColorR_R", OrType.Table, 3, 0, 0);
            DefineOverrideCore(ref indexProp, "P_ColorG_G", OrType.Table, 3, 1, 0);
            DefineOverrideCore(ref indexProp, "P_ColorB_B", OrType.Table, 3, 2, 0);
            DefineOverrideCore(ref indexProp, "P_ColorS_S", OrType.Table, 1, 3, 0);
            DefineOverrideCore(ref indexProp, "P_ColorL_L", OrType.Table, 1, 4, 0);
            DefineOverrideCore(ref indexProp, "P_ColorFR_R", OrType.Table, 3, 11, 0);
            DefineOverrideCore(ref indexProp, "P_ColorFG_G", OrType.Table, 3, 12, 0);
            DefineOverrideCore(ref indexProp, "P_ColorFB_B", OrType.Table, 3, 13, 0);
            DefineOverrideCore(ref indexProp, "P_ColorFS_S", OrType.Table, 1, 14, 0);
            DefineOverrideCore(ref indexProp, "P_ColorFL_L", OrType.Table, 1, 15, 0);
            DefineOverrideCore(ref indexProp, "P_ColorW_Focus", OrType.Table, 1, 10, 0);
            DefineOverrideCore(ref indexProp, "P_FormRect", OrType.Volume, 1, 0, -100);
            DefineOverrideCore(ref indexProp, "P_FormPoint", OrType.Volume, 1, 1, -256);
            DefineOverrideCore(ref indexProp, "P_FormAspect", OrType.Volume, 1, 2, -100);
            DefineOverrideCore(ref indexProp, "P_FormShear", OrType.Volume, 1, 3, -256);
            DefineOverrideCore(ref indexProp, "P_FormCardioid", OrType.Volume, 1, 4, -50);
            DefineOverrideCore(ref indexProp, "P_FormZigzag", OrType.Volume, 1, 5, -50);
            DefineOverrideCore(ref indexProp, "P_FormSkelton", OrType.Volume, 1, 6, -50);
            DefineOverrideCore(ref indexProp, "P_FormRelax", OrType.Volume, 2, 8, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_FormRelax_Focus", OrType.Table, 2, 0, 0);
            DefineOverrideCore(ref indexProp, "P_GroundScale", OrType.Volume, 4, 11, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_GroundNoiseLA", OrType.Volume, 3, 7, 100);
            DefineOverrideCore(ref indexProp, "P_GroundNoiseLF", OrType.Volume, 4, 10, 100);
            DefineOverrideCore(ref indexProp, "P_GroundNoiseHA", OrType.Volume, 3, 5, 100);
            DefineOverrideCore(ref indexProp, "P_GroundNoiseHF", OrType.Volume, 4, 8, 100);
            DefineOverrideCore(ref indexProp, "P_GroundWight_Focus", OrType.Table, 5, 1, 0);
            DefineOverrideCore(ref indexProp, "P_GroundNoise_Focus", OrType.Table, 5, 2, 0);
            DefineOverrideCore(ref indexProp, "P_FilterSlick", OrType.Volume, 3, 8, 50);
            DefineOverrideCore(ref indexProp, "P_FilterSoft", OrType.Volume, 3, 3, 10);
            DefineOverrideCore(ref indexProp, "P_FilterSpot", OrType.Volume, 3, 11, -100);
            DefineOverrideCore(ref indexProp, "P_FilterSlick_Focus", OrType.Table, 4, 6, 0);
            DefineOverrideCore(ref indexProp, "P_FilterSoft_Focus", OrType.Table, 4, 4, 0);
            DefineOverrideCore(ref indexProp, "P_FilterSpot_Dist", OrType.Table, 5, 7, 0);
            DefineOverrideCore(ref indexProp, "P_LowFlat", OrType.Volume, 5, 4, 50);
            DefineOverrideCore(ref indexProp, "P_LowPalettes_Focus", OrType.Table, 5, 0, 0);
            DefineOverrideCore(ref indexProp, "P_LowFlat_Focus", OrType.Table, 5, 1, 0);
            // Divide 1000 is wider than ValueResolution, so OverrideVolumeCore rescales this value
            // to 0..100 for the score.
            DefineOverrideCore(ref indexProp, "P_LineWidth", OrType.Volume, 5, 9, 1000);
            DefineOverrideCore(ref indexProp, "P_LineFlat", OrType.Volume, 5, 12, 50);
            DefineOverrideCore(ref indexProp, "P_LineDepth", OrType.Volume, 4, 29, 100);
            DefineOverrideCore(ref indexProp, "P_BlotDistance", OrType.Volume, 2, 1, 1000);
            DefineOverrideCore(ref indexProp, "P_BlotDirectivity", OrType.Volume, 5, 4, 100);
            DefineOverrideCore(ref indexProp, "P_BlotDiffusion_Focus", OrType.Table, 2, 2, 0);
            DefineOverrideCore(ref indexProp, "P_BlotRGB_RGB", OrType.Table, 3, 6, 0);
            // OverrideBitmapCore does not read IndexBaseProp for this row; it takes the brush
            // number from ParamInt[1,1] of the brush procedure.
            DefineOverrideCore(ref indexProp, "P_BrushBitmap", OrType.Bitmap, 1, 1, 0);
            DefineOverrideCore(ref indexProp, "P_BrushMask", OrType.Volume, 5, 3, 2);
            DefineOverrideCore(ref indexProp, "P_BrushScale", OrType.Volume, 1, 5, 300);
            DefineOverrideCore(ref indexProp, "P_BrushOpacity", OrType.Volume, 2, 8, 100);
            DefineOverrideCore(ref indexProp, "P_BrushShading", OrType.Volume, 2, 9, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_BrushSwing", OrType.Volume, 2, 10, 200);
            DefineOverrideCore(ref indexProp, "P_BrushFrequency", OrType.Volume, 2, 11, 1000);
            DefineOverrideCore(ref indexProp, "P_WipeBrightness", OrType.Volume, 1, 22, -256);
            DefineOverrideCore(ref indexProp, "P_WipeVividness", OrType.Volume, 1, 23, -256);
            DefineOverrideCore(ref indexProp, "P_WipeColorMutation", OrType.Volume, 1, 16, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_WipeRGB_RGB", OrType.Table, 5, 0, 0);
            DefineOverrideCore(ref indexProp, "P_WipeHStride", OrType.Volume, 1, 2, 500);
            DefineOverrideCore(ref indexProp, "P_WipeHMutation", OrType.Volume, 3, 4, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_WipeVStride", OrType.Volume, 1, 3, 500);
            DefineOverrideCore(ref indexProp, "P_WipeVMutation", OrType.Volume, 3, 5, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_WipeAppearance", OrType.Volume, 1, 1, 100);
            DefineOverrideCore(ref indexProp, "P_WipeMinVar", OrType.Table, 2, 0, 0);
            DefineOverrideCore(ref indexProp, "P_WipeMaxVar", OrType.Table, 2, 1, 0);
            DefineOverrideCore(ref indexProp, "P_TraceStride", OrType.Volume, 4, 1, PROC_MAX);
            DefineOverrideCore(ref indexProp, "P_TraceFlat", OrType.Volume, 5, 2, 100);
            DefineOverrideCore(ref indexProp, "P_TraceColor_Focus", OrType.Table, 5, 3, 0);
            DefineOverrideCore(ref indexProp, "P_TraceBright_Focus", OrType.Table, 5, 4, 0);
            DefineOverrideCore(ref indexProp, "P_DetailBitmap", OrType.Bitmap, 1, -1, 0);
            DefineOverrideCore(ref indexProp, "P_DetailSwing", OrType.Volume, 2, 3, 100);
            DefineOverrideCore(ref indexProp, "P_DetailWight_BW", OrType.Table, 2, 1, 0);
            DefineOverrideCore(ref indexProp, "P_DetailEdge_Focus", OrType.Table, 3, 3, 0);
            DefineOverrideCore(ref indexProp, "P_DetailFill_Focus", OrType.Table, 3, 5, 0);
            DefineOverrideCore(ref indexProp, "P_DetailBright_Bright", OrType.Table, 2, 6, 0);

            // Level 3 builds the class lists used for encoding; for example, C_Focus (rows 5 and
            // 6, both level 5) gets an empty list.
            UpdateOverrideLevel(3);
        }

        // 領域定義
        public void DefineOverrideCore(ref int indexProp, string name, OrType type, int level, int codeProp = -1, int divide = 0)
        {
            // Writes one definition row at indexProp and advances it, so rows are numbered by call
            // order.
            TextProperty[indexProp] = name;
            OverridePropertyType[indexProp] = type;
            OverridePropertyIndex[indexProp] = codeProp;
            OverridePropertyDivide[indexProp] = divide;
            OverridePropertyLevel[indexProp] = level;

            indexProp++;
        }

        /// <summary>
        /// Starts a class list empty and resets the caller's count. DefineOverrideClassAdd appends
        /// at that count, so Init must come before the Adds of the same class.
        /// </summary>
        public void DefineOverrideClassInit(int indexClass, string name, ref int count)
        {
            count = 0;
            OverridePropertyPict[indexClass] = new int[0];
            TextClass[indexClass] = name;
        }

        /// <summary>
        /// Appends the codes from indexPropS to indexPropE inclusive whose level is at most the
        /// given level, growing the array one entry at a time. Several Adds can build one class
        /// from separate ranges.
        /// </summary>
        public void DefineOverrideClassAdd(int indexClass, int level, int indexPropS, int indexPropE, ref int count)
        {
            for (int i = indexPropS; i <= indexPropE; i++)
            {
                if (OverridePropertyLevel[i] <= level)
                {
                    Array.Resize(ref OverridePropertyPict[indexClass], count + 1);
                    OverridePropertyPict[indexClass][count] = i;
                    count++;
                }
            }
        }

        // オーバーライド値のレベル見直し
        public void UpdateOverrideLevel(int level)
        {
            // Rebuilds the per-class lists. Class 0 holds the header rows, and the other classes
            // are indexed by procedure code. Classes not named here keep whatever list they had.
            int count = 0;
            DefineOverrideClassInit(0, "C_Header", ref count);
            DefineOverrideClassAdd(0, level, 1, 4, ref count);
            DefineOverrideClassInit(PROC_AWARE, "C_Focus", ref count);
            // Both focus rows are level 5, so at level 3 this class has no properties.
            DefineOverrideClassAdd(PROC_AWARE, level, 5, 6, ref count);
            DefineOverrideClassInit(PROC_COLOR, "C_Color", ref count);
            DefineOverrideClassAdd(PROC_COLOR, level, 7, 19, ref count);
            DefineOverrideClassInit(PROC_FORM, "C_Form", ref count);
            DefineOverrideClassAdd(PROC_FORM, level, 20, 28, ref count);
            DefineOverrideClassInit(PROC_GROUND, "C_Ground", ref count);
            DefineOverrideClassAdd(PROC_GROUND, level, 29, 35, ref count);
            DefineOverrideClassInit(PROC_FILTER, "C_Filter", ref count);
            DefineOverrideClassAdd(PROC_FILTER, level, 36, 41, ref count);
            DefineOverrideClassInit(PROC_LOW, "C_Mask", ref count);
            DefineOverrideClassAdd(PROC_LOW, level, 42, 44, ref count);
            DefineOverrideClassInit(PROC_LINE, "C_Line", ref count);
            DefineOverrideClassAdd(PROC_LINE, level, 45, 47, ref count);
            DefineOverrideClassInit(PROC_BLOT, "C_Blot", ref count);
            DefineOverrideClassAdd(PROC_BLOT, level, 48, 51, ref count);
            DefineOverrideClassInit(PROC_BRUSH_WIPE, "C_Wipe", ref count);
            // At level 3 the wipe list is 52..69 without 53 (P_BrushMask) and 62 (P_WipeRGB_RGB),
            // which are level 5.
            DefineOverrideClassAdd(PROC_BRUSH_WIPE, level, CodeProp_BrushTop, 69, ref count);
            DefineOverrideClassInit(PROC_BRUSH_TRACE, "C_Trace", ref count);
            // The trace list joins separate ranges. At level 3 it ends up as 52, 54, 55, 56, 59
            // and 60, since 53, 62 and 70 to 73 are level 4 or 5.
            DefineOverrideClassAdd(PROC_BRUSH_TRACE, level, CodeProp_BrushTop, 56, ref count);
            DefineOverrideClassAdd(PROC_BRUSH_TRACE, level, 59, 60, ref count);
            DefineOverrideClassAdd(PROC_BRUSH_TRACE, level, CodeProp_BrushBottom, CodeProp_BrushBottom, ref count);
            DefineOverrideClassAdd(PROC_BRUSH_TRACE, level, 70, 73, ref count);
            DefineOverrideClassInit(PROC_DETAIL, "C_Detail", ref count);
            // Using NumberOfProperty as the end includes the last row, 79.
            DefineOverrideClassAdd(PROC_DETAIL, level, CodeProp_Mat, NumberOfProperty, ref count);
        }

        /// <summary>
        /// Sets the slot identity; slot index 0 becomes folder name Slot1. With isLoad it returns
        /// LoadOverride's result, which is true only when the slot was newly created; without
        /// isLoad it returns true.
        /// </summary>
        public bool InitOverride(int indexSlot, int indexPainter, string painterName, string painterInfo, bool isLoad = true)
        {
            IndexSlot = indexSlot;
            RegularName = painterName;
            RegularInfo = painterInfo;
            SlotName = string.Format("Slot{0}", indexSlot + 1);

            if (isLoad)
            {
                return LoadOverride();
            }

            return true;
        }

        public string GetSlotFilename(string name)
        {
            // Example: PathData data, slot 0 and name OR.vps give data\Slot1\Slot1_OR.vps.
            return string.Format("{0}\\{1}\\{2}_{3}", PathData, SlotName, SlotName, name);
        }

        /// <summary>
        /// Builds a new slot from the regular assets named after RegularName. The title, info and
        /// cmp pictures and the .cmp file are each saved twice, as OR and Base copies, and a
        /// missing asset is logged and skipped. It then parses the .vps into Procedure[], corrects
        /// it, expands tables, computes the ID, fills the header, and saves OR.vps, Base.vps and
        /// the binary block.
        /// </summary>
        public void CreateOverride()
        {
            Console.WriteLine(string.Format("***オーバーライド初期化 ＜from レギュラー＞SlotName:{0} NumberOfProcedure:{1}", SlotName, NumberOfProcedure));

            try
            {
                // バナーPNG→Titleに格納
                string path = string.Format("Score\\{0}_Plus.png", RegularName);
                // AppFile serves as a shared buffer: each Load replaces its contents before the
                // two Saves.
                if (CoreFileDT.MakePath(out string PathLocal, path, CoreFileDT.LocationType.Assets))
                {
                    AppFile.Load(PathLocal);
                    AppFile.Save(GetSlotFilename("Title_OR.png"));
                    AppFile.Save(GetSlotFilename("Title_Base.png"));
                }
                else
                {
                    Console.WriteLine(string.Format("err Load Resource:{0}", PathLocal));
                }

                // Infoスコア用画像PNG→Infoに格納
                path = string.Format("Score\\{0}_Info.png", RegularName);
                if (CoreFileDT.MakePath(out PathLocal, path, CoreFileDT.LocationType.Assets))
                {
                    AppFile.Load(PathLocal);
                    AppFile.Save(GetSlotFilename("Info_OR.png"));
                    AppFile.Save(GetSlotFilename("Info_Base.png"));
                }
                else
                {
                    Console.WriteLine(string.Format("err Load Resource:{0}", PathLocal));
                }

                // Cmp用画像CMP→Cmpに格納
                path = string.Format("{0}.cmp", RegularName);
                // The .cmp comes from the file cache rather than from Assets.
                if (AppFile.FileData.LoadCache(path))
                {
                    AppFile.Save(GetSlotFilename("OR.cmp"));
                    AppFile.Save(GetSlotFilename("Base.cmp"));
                }
                else
                {
                    Console.WriteLine(string.Format("err LoadCache:{0}", path));
                }

                // CmpスコアPNG→Cmpに格納
                path = string.Format("Score\\{0}_Cmp.png", RegularName);
                if (CoreFileDT.MakePath(out PathLocal, path, CoreFileDT.LocationType.Assets))
                {
                    AppFile.Load(PathLocal);
                    AppFile.Save(GetSlotFilename("Cmp_OR.png"));
                    AppFile.Save(GetSlotFilename("Cmp_Base.png"));
                }
                else
                {
                    Console.WriteLine(string.Format("err Load Resource:{0}", PathLocal));
                }

                // VPSファイル→index.vpsに格納
                AppFile.FileData.LoadCache(string.Format("{0}.vps", RegularName));
                // Parses whatever .vps data LoadCache left in AppFile.FileData into Procedure[].
                LoadSourceCore(AppFile.FileData);

                // Order matters here. OverrideCorrect(true) copies brush and Mat files into the
                // slot and fixes invalid tables before OverrideConvertTable expands them.
                // MakeScoreHash then reads the Brs and Mat pictures written during that step.
                OverrideCorrect(true);
                OverrideConvertTable();
                MakeScoreHash(true);

                // Header is filled after the hash, so the Header.ID from MakeScoreHash is kept.
                // CodeSign is emptied, so the new slot carries no signature.
                Header.Title = RegularName;
                Header.Description = RegularInfo;
                Header.Copyright = "";
                Header.Url = "http://www.painter-vendor.example";
                Header.BaseAgent = RegularName;
                Header.CodeSign = "";

                // Both vps files start out identical; later edits go to OR.vps only.
                SaveSource(GetSlotFilename("OR.vps"));
                SaveSource(GetSlotFilename("Base.vps"));
                // Writes the binary block for the whole list into ScoreWriter.
                SaveProcedureWithBinaryBlock();
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps and is only logged, so the slot may be
                // partly written.
                Console.WriteLine(string.Format("exception InstallDefaultOverride:{0}", ex.Message));
            }
        }

        // オーバーライド値をスコア用に補正
        public void OverrideCorrect(bool isFromRegular)
        {
            Console.WriteLine(string.Format("* オーバーライド用にプロパティ値を修正（無効テーブルの有効化、スケルトンのない部分譜のデフォルト）*"));

            // Counts brush procedures met while copying from the regular set, so their files are
            // renumbered 1, 2, ... in list order.
            int iBrush = 0;
            int br;
            // The switch uses ProcedureCode without Math.Abs, so a negative code matches no case
            // and is left unchanged.
            for (int i = 0; i < NumberOfProcedure; i++)
            {
                int code = Procedure[i].ProcedureCode;
                switch (code)
                {
                    case PROC_AWARE:
                        // OverrideCheckInvalidTable replaces a table that holds a negative value
                        // at parameter index 1 in any request slot. The replacement writes the
                        // four given values into all three request slots.
                        OverrideCheckInvalidTable(i, 0, 0, 0, 0, ValueResolution);
                        break;

                    case PROC_COLOR:
                        // ParamInt[0,1] is the bitmap override flag that OverrideBitmapCore reads
                        // and writes (1 overridden, 0 base). Clearing it marks the color map as
                        // not overridden.
                        Procedure[i].ParamInt[0, 1] = 0;
                        OverrideCheckInvalidTable(i, 0, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 2, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 3, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 4, 0, 0, 0, ValueResolution);
                        // When table 5 is valid in request slot 1, table 4 is replaced by tables 5
                        // and 6 joined at the point in ParamInt 5 and 6. The join marks tables 4,
                        // 5 and 6 with -1, so it must follow the check of table 4, or that check
                        // would reset table 4 and conversion would overwrite the joined curve.
                        if (Procedure[i].ParamTable[5, 1, 1] >= 0)
                        {
                            OverrideCorrect_MakeTwinTable(i, 4, 5, 6, 5, 6);
                        }
                        OverrideCheckInvalidTable(i, 7, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 8, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 9, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 10, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 11, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 12, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 13, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 14, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 15, 0, 0, 0, ValueResolution);
                        if (Procedure[i].ParamTable[16, 1, 1] >= 0)
                        {
                            // Same join for table 15, built from tables 16 and 17 at ParamInt 10
                            // and 11.
                            OverrideCorrect_MakeTwinTable(i, 15, 16, 17, 10, 11);
                        }
                        break;

                    case PROC_FORM:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_GROUND:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 2, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_LOW:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_REGION:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_PLANE:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 2, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 3, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 4, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 5, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_LINE:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 2, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_RENDER:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_BLOT:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 2, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 3, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 4, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 5, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 6, 0, 0, 0, ValueResolution);
                        break;

                    case PROC_FILTER:
                        // Limits ParamInt 5 to 1..10 in all three request slots.
                        OverrideCorrectInt(i, 5, 1, 10);
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 2, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 3, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 4, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 5, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 6, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 7, 0, 0, 0, 0);
                        break;

                    case PROC_BRUSH:
                        // マジックナンバー（大元の数字）
                        // OverrideProcでの並びに依存。筆致操作用ブラシ番号の統一。
                        if (isFromRegular)
                        {
                            // Brush number as set in the regular list; it names both the regular
                            // .brs file and the Brs picture in Assets.
                            br = Procedure[i].ParamInt[1, 1];
                            // A type value of 0 or 1 both select NameBrush[0]. The type is read
                            // here, before it is cleared below.
                            string path = string.Format("{0}{1}.brs", NameBrush[Math.Max(0, Procedure[i].ParamInt[0, 1] - 1)], br);
                            // カレントフォルダ上のファイル（＝レギュラー）
                            if (AppFile.FileData.LoadCache(path))
                            {
                                // The slot copy is numbered by position (iBrush + 1), and the
                                // procedure's brush number is set to the same value. For example,
                                // regular brushes 3 and 7 become OR1.brs and OR2.brs with numbers
                                // 1 and 2. If the .brs is missing, the number stays as it was.
                                AppFile.Save(GetSlotFilename(string.Format("OR{0}.brs", iBrush + 1)));
                                OverrideCorrectInt(i, 1, iBrush + 1, iBrush + 1);
                            }
                            else
                            {
                                Console.WriteLine(string.Format("err LoadCache:{0}", path));
                            }

                            path = string.Format("Score\\{0}_Brs{1}", RegularName, br);
                            // Assetsフォルダ上のファイル（＝ビルトイン）
                            if (CoreFileDT.MakePath(out string PathLocal, path, "png", CoreFileDT.LocationType.Assets))
                            {
                                AppFile.Load(PathLocal);
                                AppFile.Save(GetSlotFilename(string.Format("Brs{0}_OR.png", iBrush + 1))); // チェック用。実際に展開されるスコアは、ここの値ではなく、Brsで指定された値
                                AppFile.Save(GetSlotFilename(string.Format("Brs{0}_Base.png", iBrush + 1)));
                            }
                            else
                            {
                                Console.WriteLine(string.Format("err Load Resource:{0}", PathLocal));
                            }

                            // Counted whether or not the files were found, so numbering follows
                            // list position.
                            iBrush++;
                        }

                        // Clears the brush bitmap override flag, the same flag OverrideBitmapCore
                        // sets on Set.
                        Procedure[i].ParamInt[0, 1] = 0;
                        bool isAlways = false;
                        // マジックナンバー（大元の数字）
                        // Table0=Maskのデフォルト値固定
                        if (Procedure[i].ParamInt[4, 1] == 0)
                        {
                            OverrideCorrectInt(i, 4, 2, 2);
                            isAlways = true;
                        }
                        OverrideCheckInvalidTable(i, 0, 0, 0, 0, ValueResolution, isAlways);
                        OverrideCheckInvalidTable(i, 1, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_BRUSH_WIPE:
                        OverrideCheckInvalidTable(i, 0, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 1, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 2, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 3, 0, 0, ValueResolution, ValueResolution);
                        break;

                    case PROC_BRUSH_TRACE:
                        OverrideCheckInvalidTable(i, 0, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 2, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 3, 0, 0, 0, 0);
                        OverrideCheckInvalidTable(i, 4, 0, 0, 0, 0);
                        break;

                    case PROC_DETAIL:
                        // マジックナンバー（大元の数字）
                        // OverrideProcでの並びに依存。Detailブラシ番号の統一。
                        if (isFromRegular)
                        {
                            // Negative Detail types fall back to NameDetail[0]. The type is read
                            // before the flag reset below.
                            br = Math.Max(0, Procedure[i].ParamInt[0, 1]);
                            string path = string.Format("{0}.mat", NameDetail[br]);
                            // カレントフォルダ上のファイル（＝レギュラー）
                            if (AppFile.FileData.LoadCache(path))
                            {
                                AppFile.Save(GetSlotFilename("OR.mat"));
                                AppFile.Save(GetSlotFilename("Base.mat"));
                            }
                            else
                            {
                                Console.WriteLine(string.Format("err LoadCache:{0}", path));
                            }

                            path = string.Format("Score\\{0}_Mat.png", RegularName);
                            // Assetsフォルダ上のファイル（＝ビルトイン）
                            if (CoreFileDT.MakePath(out string PathLocal, path, CoreFileDT.LocationType.Assets))
                            {
                                AppFile.Load(PathLocal);
                                AppFile.Save(GetSlotFilename(string.Format("Mat_OR.png"))); // チェック用。実際に展開されるスコアは、ここの値ではなく、Brsで指定された値
                                AppFile.Save(GetSlotFilename(string.Format("Mat_Base.png")));
                            }
                            else
                            {
                                Console.WriteLine(string.Format("err Load Resource:{0}", PathLocal));
                            }
                        }

                        // Clears the Mat override flag.
                        Procedure[i].ParamInt[0, 1] = 0;
                        OverrideCheckInvalidTable(i, 0, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 1, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 2, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 3, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 4, 0, 0, 0, ValueResolution);
                        OverrideCheckInvalidTable(i, 5, 0, 0, ValueResolution, ValueResolution);
                        OverrideCheckInvalidTable(i, 6, 0, 0, 0, ValueResolution);
                        break;
                }
            }
        }
        // リジューム用
        public void OverrideCorrectInt(int indexProc, int indexProp, int minV, int maxV)
        {
            // Clamps the parameter in request slots 0, 1 and 2 through CoreMath.MinMaxLimit; for
            // example, a value of 0 with limits 1..10 becomes 1.
            CoreMath.MinMaxLimit(ref Procedure[indexProc].ParamInt[indexProp, 0], minV, maxV);
            CoreMath.MinMaxLimit(ref Procedure[indexProc].ParamInt[indexProp, 1], minV, maxV);
            CoreMath.MinMaxLimit(ref Procedure[indexProc].ParamInt[indexProp, 2], minV, maxV);
        }

        // リジューム用
        public bool OverrideCheckInvalidTable(int indexProc, int indexProp, int v1, int v2, int v3, int v4, bool isAlways = false)
        {
            // A table counts as invalid when any of request slots 0 to 2 has a negative value at
            // parameter index 1, and isAlways forces the rewrite. Returns whether the table was
            // rewritten.
            if (((Procedure[indexProc].ParamTable[indexProp, 0, 1] < 0) || (Procedure[indexProc].ParamTable[indexProp, 1, 1] < 0) || (Procedure[indexProc].ParamTable[indexProp, 2, 1] < 0)) || isAlways)
            {
                for (int i = 0; i <= 2; i++)
                {
                    Procedure[indexProc].ParamTable[indexProp, i, 0] = v1;
                    Procedure[indexProc].ParamTable[indexProp, i, 1] = v2;
                    Procedure[indexProc].ParamTable[indexProp, i, 2] = v3;
                    Procedure[indexProc].ParamTable[indexProp, i, 3] = v4;
                }
                return true;
            }
            return false;
        }

        public unsafe void OverrideConvertTable()
        {
            // Recomputes TableExpand through OverrideConvertTableCore for tables that are valid in
            // all three request slots. Tables marked -1 by the twin join keep the curve written
            // into them.
            for (int indexProc = 0; indexProc < NumberOfProcedure; indexProc++)
            {
                for (int indexProp = 0; indexProp < Procedure[indexProc].NumberOfTable; indexProp++)
                {
                    if ((Procedure[indexProc].ParamTable[indexProp, 0, 1] >= 0) && (Procedure[indexProc].ParamTable[indexProp, 1, 1] >= 0) && (Procedure[indexProc].ParamTable[indexProp, 2, 1] >= 0))
                    {
                        OverrideConvertTableCore(Procedure[indexProc], indexProp);
                    }
                }
            }
        }

        /// <summary>
        /// For each request slot, builds the two source curves, joins them with CoreTable.Connect
        /// at (cx, cy), and writes the result into TableExpand of the destination table. It then
        /// marks all three tables -1 at index 1 so OverrideConvertTable leaves them alone.
        /// </summary>
        private void OverrideCorrect_MakeTwinTable(int nProc, int nPropDstT, int nPropT1, int nPropT2, int nPropCx, int nPropCy)
        {
            CoreTable cCalc = new CoreTable();

            CoreTable tbl1;
            CoreTable tbl2;
            string s;

            for (int reqPrimary = 0; reqPrimary < REQUEST_RANGE; reqPrimary++)
            {
                tbl1 = OverrideCorrect_MakeTableCore(nProc, nPropT1, reqPrimary);
                tbl2 = OverrideCorrect_MakeTableCore(nProc, nPropT2, reqPrimary);

                int cx = Procedure[nProc].ParamInt[nPropCx, reqPrimary];
                int cy = Procedure[nProc].ParamInt[nPropCy, reqPrimary];
                // cx and cy are cast to byte, keeping only their low 8 bits.
                cCalc.Connect(tbl1.Tbl, tbl2.Tbl, (byte)cx, (byte)cy);

                s = "";
                for (int i = 0; i < PROC_MAX; ++i)
                {
                    Procedure[nProc].TableExpand[nPropDstT, reqPrimary, i] = cCalc.Tbl[i];
                    s += string.Format("{0} ", cCalc.Tbl[i]);
                }
                Procedure[nProc].ParamTable[nPropDstT, reqPrimary, 1] = -1;
                Procedure[nProc].ParamTable[nPropT1, reqPrimary, 1] = -1;
                Procedure[nProc].ParamTable[nPropT2, reqPrimary, 1] = -1;
            }
        }

        /// <summary>
        /// Builds a curve from the four table parameters of one request slot; the first is scaled
        /// by 0.001 and the rest by 0.01. A non-negative first value selects Sigmoid, and a
        /// negative one TwinSigmoid with its absolute value; for example, (-500, 50, 20, 100) gives
        /// TwinSigmoid(0.5, 0.5, 0.2, 1.0).
        /// </summary>
        public CoreTable OverrideCorrect_MakeTableCore(int nProc, int nProp, int req)
        {
            CoreTable tbl = new CoreTable();

            double vS = Procedure[nProc].ParamTable[nProp, req, 0] * 0.001;
            double vE = Procedure[nProc].ParamTable[nProp, req, 1] * 0.01;
            double vO = Procedure[nProc].ParamTable[nProp, req, 2] * 0.01;
            double vL = Procedure[nProc].ParamTable[nProp, req, 3] * 0.01;
            if (vS >= 0)
            {
                tbl.Sigmoid(vS, vE, vO, vL);
            }
            else
            {
                tbl.TwinSigmoid(-vS, vE, vO, vL);
            }
            return tbl;
        }

        /// <summary>
        /// Computes a 24-hex-digit ID from three 32-bit XOR accumulators: embedded brush and Mat
        /// pictures, sampled table curves, and integer parameters. Each term is multiplied by a
        /// running counter so position matters. Inputs are quantized, so small edits can leave the
        /// ID unchanged. The ID is then checked against Header.CodeSign to set ScoreStatus.
        /// </summary>
        public unsafe void MakeScoreHash(bool isResetID)
        {
            RandomMD rnd = new RandomMD();
            uint iHash, cHash, tmpHash, tmpRand;
            iHash = cHash = tmpHash = 0;
            uint cntImage, cntTable, cntInt;
            cntImage = cntTable = cntInt = 1;

            for (int i = 0; i < NumberOfProcedure; i++)
            {
                string path = "";
                switch (Procedure[i].ProcedureCode)
                {
                    // Codes 12 and 15 select the picture files Brs{n}_OR.png (n from
                    // ParamInt[1,1]) and Mat_OR.png.
                    case 12:
                        int brs = Procedure[i].ParamInt[1, 1];
                        path = GetSlotFilename(string.Format("Brs{0}_OR.png", brs));
                        break;
                    case 15:
                        path = GetSlotFilename(string.Format("Mat_OR.png"));
                        break;
                }

                // Missing or unreadable files add nothing and do not advance cntImage.
                if ((path.Length > 0) && File.Exists(path))
                {
                    CoreBitmapLayer bitmap = new CoreBitmapLayer(10);

                    if (CoreBitmapLayerDT.Load(path, bitmap, null, 0, 0, null, true, false))
                    {
                        // ブラシ(CmpとBitmap付随除く）は外見（BitmapScoreのCH_VAR)影響がないため、ビットマップ自体、値参照する
                        tmpRand = bitmap.GetSoftImageID() * cntImage;
                        // Because of the counter factor, swapping two pictures between positions
                        // changes the XOR result.
                        iHash ^= tmpRand;
                        cntImage++;
                    }
                    bitmap = null;
                }

                // チューニング調整項目
                for (int j = 0; j < Procedure[i].NumberOfTable; j++)
                {
                    // Samples request slot 1 of each expanded table every FlagProperty (64)
                    // entries up to PROC_MAX. Math.Min keeps the index at or below 255, so a step
                    // that lands on 256 samples entry 255.
                    for (int k = 0; k <= PROC_MAX; k += VpProcScore.FlagProperty)
                    {
                        // Values are quantized in steps of 51 before the counter factor: 0..50
                        // seed 1, 51..101 seed 2, and 255 seeds 6.
                        rnd.Randomize((uint)(Procedure[i].TableExpand[j, 1, Math.Min(255, k)] / 51 + 1) * cntTable);
                        tmpRand = rnd.RandomUlong();
                        cHash ^= tmpRand;
                        cntTable++;
                    }
                }

                for (int j = 0; j < Procedure[i].NumberOfInt; ++j)
                {
                    // Integers are quantized by 32 with truncation toward zero, so -31..31 all
                    // give 1 and 32..63 give 2.
                    rnd.Randomize((uint)(Procedure[i].ParamInt[j, 1] / 32 + 1) * cntInt);
                    tmpRand = rnd.RandomUlong();
                    tmpHash ^= tmpRand;
                    cntInt++;
                }
            }
            // Three 8-digit hex values, with the image part first.
            Header.ID = iHash.ToString("X8") + cHash.ToString("X8") + tmpHash.ToString("X8");
            // CreateOverride resets ScoreID to the new ID. DecodeScore passes false, so ScoreID
            // keeps the ID read from the score header while Header.ID holds the recomputed one.
            if (isResetID)
            {
                ScoreID = Header.ID;
            }
            ScoreStatus = SCORE_STATUS.Inactive;
            ScoreFlagModified = 0;

            // Without a signature the status stays Inactive. Otherwise the recomputed ID decides
            // between Active and Modified, so any edit that changes the ID invalidates the
            // signature.
            if ((Header.CodeSign != null) && (Header.CodeSign.Length > 0))
            {
                if (CoreSigning.VerifyDigitalSignature(Header.ID, Header.CodeSign, PublicKey) == true)
                {
                    ScoreStatus = SCORE_STATUS.Active;
                }
                else
                {
                    ScoreStatus = SCORE_STATUS.Modified;
                }
            }
        }

        /// <summary>
        /// Loads Base.vps, or creates the slot when that file is missing, then snapshots the result
        /// into BaseProcedure and overlays OR.vps when present. Returns true only for a new slot;
        /// an exception is logged and the value reached so far is returned.
        /// </summary>
        public bool LoadOverride()
        {
            bool isAllocate = false;
            try
            {
                string path = GetSlotFilename("Base.vps");
                if (File.Exists(path))
                {
                    Console.WriteLine(string.Format("ロードBaseオーバーライド:{0}", path));
                    AppFile.Load(path);
                    LoadSourceCore(AppFile.FileData);
                }
                else
                {
                    Console.WriteLine(string.Format("新規インストール"));
                    CreateOverride();
                    isAllocate = true;
                }

                Console.WriteLine(string.Format("** 初期状態のコピー（変更点の抽出用）NumberOfProcedure:{0}", NumberOfProcedure));
                // 読み込んだベース値の保存（比較用）
                for (int i = 0; i < NumberOfProcedure; i++)
                {
                    // Entries are allocated once and reused on later loads.
                    if (BaseProcedure[i] == null)
                    {
                        BaseProcedure[i] = new VpProcSt();
                    }
                    BaseProcedure[i].Copy(Procedure[i]);
                }

                // Loaded after the snapshot, so BaseProcedure keeps the base values and any
                // difference from it is an override.
                path = GetSlotFilename("OR.vps");
                if (File.Exists(path))
                {
                    AppFile.Load(path);
                    LoadSourceCore(AppFile.FileData);
                }

                // Freshly loaded state counts as saved.
                IsOverrideModified = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception LoadOverride:{0}", ex.Message));
            }
            return isAllocate;
        }

        public void SaveOverride()
        {
            try
            {
                // Only OR.vps is written; Base.vps stays as it was created.
                if (IsOverrideModified)
                {
                    string path = GetSlotFilename("OR.vps");
                    SaveSource(path);
                    IsOverrideModified = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SaveOverride:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Single entry point for reading, writing or restoring one property of one procedure,
        /// chosen by data.CodeProp through OverridePropertyType. Returns true only for a Set that
        /// changed something, and Bitmap Sets always count. data.IsModified reports the difference
        /// from the base instead.
        /// </summary>
        public bool OverrideValue(VpScoreInterface data)
        {
            bool isModified = false;

            int code = data.CodeProc; // マジックナンバー（大元の数字）
            int codeProp = data.CodeProp; // マジックナンバー（大元の数字）

            int backupBrushProc = -1;
            // Brush-range codes arrive with the index of the wipe or trace procedure, but the
            // values live on the brush one step earlier. For example, IndexBaseProc 7 with a brush
            // at 6 works on 6 and is set back to 7 before returning. If the earlier entry is not a
            // brush, the error is logged and the given index is used; index 0 skips the check.
            if ((codeProp >= CodeProp_BrushTop) && (codeProp <= CodeProp_BrushBottom) && (data.IndexBaseProc > 0))
            {
                if (Math.Abs(Procedure[data.IndexBaseProc - 1].ProcedureCode) == PROC_BRUSH)
                {
                    backupBrushProc = data.IndexBaseProc;
                    data.IndexBaseProc--;
                }
                else
                {
                    Console.WriteLine(string.Format("*** Error Not PROC_BRUSH *** codeProp:{0} data.IndexBaseProc:{1} prevCode:{2}", codeProp, data.IndexBaseProc, Math.Abs(Procedure[data.IndexBaseProc - 1].ProcedureCode)));
                }
            }

            data.IsModified = false;
            data.IsSigned = false;
            // OrType.Invaild has no case, so property 0 changes nothing.
            switch (OverridePropertyType[codeProp])
            {
                case OrType.Bitmap:
                    // Bitmap properties count as changed on every Set.
                    isModified = true;
                    switch (codeProp)
                    {
                        case CodeProp_AgentCode:
                            OverrideTitleCore(data, OrBitmap.Binary);
                            break;
                        case CodeProp_AgentBanner:
                            OverrideTitleCore(data, OrBitmap.Banner);
                            data.IsModified = true; // 常に更新許可
                            break;
                        case CodeProp_AgentInfo:
                            OverrideTitleCore(data, OrBitmap.Info);
                            data.IsModified = true; // 常に更新許可
                            break;
                        case CodeProp_Cmp:
                            OverrideBitmapCore(data, OrBitmap.Cmp);
                            data.IsModified = true; // 常に更新許可
                            break;
                        // For Brs, IsModified is forced only when Header.BaseAgent is empty.
                        // Otherwise it is the value set by OverrideBitmapCore from the override
                        // flag and the operation.
                        case CodeProp_Brs:
                            OverrideBitmapCore(data, OrBitmap.Brs);
                            if (Header.BaseAgent.Length == 0)
                            {
                                data.IsModified = true;// ベースが非対応バージョンのみ、ファイル出力
                            }
                            break;
                        case CodeProp_Mat:
                            OverrideBitmapCore(data, OrBitmap.Mat);
                            data.IsModified = true; // 常に更新許可
                            break;
                    }
                    break;

                case OrType.Table:
                    isModified = OverrideTableCore(data);
                    break;

                case OrType.Volume:
                    isModified = OverrideVolumeCore(data);
                    break;
            }

            // Any Set marks the slot dirty, even when the value was unchanged. Get and Restore
            // results are discarded.
            if (data.Op == OrFunc.Set)
            {
                IsOverrideModified = true;
            }
            else
            {
                isModified = false;
            }

            if (backupBrushProc >= 0)
            {
                data.IndexBaseProc = backupBrushProc;
            }
            return isModified;
        }



        /// <summary>
        /// Maps a stored integer to a score volume and back. With |divide| at most 100, the stored
        /// value is the volume; above 100 it is rescaled to 0..100. For divide 1000, stored 500
        /// reads as 1 + 100*500/1001 = 50, and setting 50 stores 1000*50/100 = 500. A negative
        /// divide makes the property signed, carrying the sign of the stored value.
        /// </summary>
        public bool OverrideVolumeCore(VpScoreInterface data)
        {
            bool isModified = false;
            int iProc = data.IndexBaseProc;
            int iProp = data.IndexBaseProp;
            int num, halfStep, lim;

            // 加減可・不可
            lim = OverridePropertyDivide[data.CodeProp];
            // The divide's sign only says whether the value may be negative; its absolute value is
            // the range.
            data.IsSigned = lim < 0;

            lim = Math.Abs(lim); // 除数（最大値）

            switch (data.Op)
            {
                case OrFunc.Get:
                    num = Procedure[iProc].ParamInt[iProp, 1];
                    data.Volume = Math.Abs(num);

                    if (data.Volume > lim)
                    {
                        Console.WriteLine(string.Format("*** over range val:{0} divide:{1} class:{2} prop:{3}", data.Volume, lim, Procedure[iProc].NameProc, Procedure[iProc].NameInt[iProp]));
                    }


                    // Zero stays zero, and other values get a half step added. Since lim exceeds
                    // 100 here, 100/(2*(lim+1)) is 0 and halfStep is 1.
                    if ((data.Volume != 0) && (lim > ValueResolution))
                    {
                        halfStep = Math.Max(1, ValueResolution / (2 * (lim + 1)));
                        data.Volume = halfStep + (ValueResolution * data.Volume / (lim + 1));
                    }

                    // Clamps to 0..100 before the sign is restored.
                    data.Volume = Math.Max(0, data.Volume);
                    data.Volume = Math.Min(ValueResolution, data.Volume);

                    if (data.IsSigned)
                    {
                        if (num < 0)
                        {
                            data.Volume = -data.Volume;
                        }
                    }
                    break;

                case OrFunc.Set:
                    num = Math.Abs(data.Volume);

                    // Rescales only for ranges wider than 100; otherwise the volume is stored as
                    // it is.
                    if (lim > ValueResolution)
                    {
                        num = lim * Math.Abs(data.Volume) / ValueResolution;

                        num = Math.Max(0, num);
                        num = Math.Min(lim, num);
                    }

                    if (data.IsSigned)
                    {
                        if (data.Volume < 0)
                        {
                            num = -num;
                        }
                    }

                    if (Procedure[iProc].ParamInt[iProp, 1] != num)
                    {
                        isModified = true;
                    }
                    Procedure[iProc].ParamInt[iProp, 1] = num;
                    break;

                case OrFunc.Restore:
                    break;
            }

            // When a layer is given, draws the bar. Wide ranges use the 0..100 scale; other
            // properties use their own range, so a value of 50 with divide 50 fills the whole bar.
            if (data.Layer != null)
            {
                if (lim > ValueResolution)
                {
                    EncodeBar(data.Layer, data.Bound, data.Volume, ValueResolution);
                }
                else
                {
                    EncodeBar(data.Layer, data.Bound, data.Volume, Math.Abs(lim));
                }
            }

            // Without a base snapshot the value counts as modified. With one, it is modified when
            // request slot 1 differs from the base.
            data.IsModified = true;
            if ((BaseProcedure != null) && (BaseProcedure.Length > iProc))
            {
                if (BaseProcedure[iProc] != null)
                    data.IsModified = (Procedure[iProc].ParamInt[iProp, 1] != BaseProcedure[iProc].ParamInt[iProp, 1]);
            }

            return isModified;
        }

        /// <summary>
        /// Gets or sets the expanded curve of request slot 1 through data.Table.Tbl and optionally
        /// draws it. Sets data.IsModified when any entry differs from the base. Returns whether a
        /// Set changed an entry; on an exception it logs and returns false.
        /// </summary>
        public bool OverrideTableCore(VpScoreInterface data)
        {
            try
            {
                bool isModified = false;
                int iProc = data.IndexBaseProc;
                int iProp = data.IndexBaseProp;

                switch (data.Op)
                {
                    case OrFunc.Get:
                        for (int i = 0; i < PROC_MAX; i++)
                        {
                            data.Table.Tbl[i] = Procedure[iProc].TableExpand[iProp, 1, i]; // マジックナンバー（大元の数字） 1
                        }
                        break;

                    case OrFunc.Set:
                        // Only differing entries are written, and the first difference sets the
                        // return value.
                        for (int i = 0; i < PROC_MAX; i++)
                        {
                            // マジックナンバー（大元の数字）
                            if (Procedure[iProc].TableExpand[iProp, 1, i] != data.Table.Tbl[i])
                            {
                                isModified = true;
                                Procedure[iProc].TableExpand[iProp, 1, i] = data.Table.Tbl[i];
                            }
                        }
                        break;

                    case OrFunc.Restore:
                        break;
                }

                if (data.Layer != null)
                {
                    EncodeTable(data.Layer, data.Bound, data.Table.Tbl);
                }

                // Same base comparison as for volumes, entry by entry; the first difference ends
                // the scan.
                data.IsModified = true;
                if ((BaseProcedure != null) && (BaseProcedure.Length > iProc))
                {
                    if (BaseProcedure[iProc] != null)
                    {
                        data.IsModified = false;
                        for (int i = 0; i < PROC_MAX; i++)
                        {
                            // マジックナンバー（大元の数字）
                            if (Procedure[iProc].TableExpand[iProp, 1, i] != BaseProcedure[iProc].TableExpand[iProp, 1, i])
                            {
                                data.IsModified = true;
                                break;
                            }
                        }
                    }
                }
                return isModified;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception OverrideTableCore:{0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Handles Brs, Cmp and Mat pictures. ParamInt[0,1] of the procedure is the override flag:
        /// Set writes 1, Restore writes 0, and Get reports it through IsModified. It also names the
        /// OR and Base picture files for the caller.
        /// </summary>
        public unsafe void OverrideBitmapCore(VpScoreInterface data, OrBitmap type)
        {
            try
            {
                int iProc = data.IndexBaseProc;
                data.IsModified = false;
                CurrentBitmapType = type;
                switch (data.Op)
                {
                    case OrFunc.Get:
                        if (Procedure[iProc].ParamInt[0, 1] != 0)
                        {
                            data.IsModified = true;
                        }
                        break;

                    case OrFunc.Set:
                        Procedure[iProc].ParamInt[0, 1] = 1; // マジックナンバー（大元の数字）
                        data.IsModified = true;
                        break;

                    case OrFunc.Restore:
                        Procedure[iProc].ParamInt[0, 1] = 0; // マジックナンバー（大元の数字）
                        data.IsModified = false;
                        break;
                }

                switch (type)
                {
                    // Brush pictures are rewritten from the given layer on both Set and Restore;
                    // SaveOverrideBrush logs and returns when the layer is null.
                    case OrBitmap.Brs:
                        CurrentSuffixBrush = Procedure[iProc].ParamInt[1, 1]; // マジックナンバー（大元の数字）
                        data.PropertyBitmapFilename = GetSlotFilename(string.Format("Brs{0}_OR.png", CurrentSuffixBrush));
                        data.PropertyBitmapBaseFilename = GetSlotFilename(string.Format("Brs{0}_Base.png", CurrentSuffixBrush));
                        if ((data.Op == OrFunc.Set) || (data.Op == OrFunc.Restore))
                        {
                            SaveOverrideBrush(data.Layer, data.Bound);
                        }
                        break;

                    case OrBitmap.Cmp:
                        data.PropertyBitmapFilename = GetSlotFilename("Cmp_OR.png");
                        data.PropertyBitmapBaseFilename = GetSlotFilename("Cmp_Base.png");
                        switch (data.Op)
                        {
                            case OrFunc.Set:
                                SaveOverrideCmap(data.Layer, data.Bound);
                                Console.WriteLine(string.Format("OverrideBitmapCore CMP file:{0}", data.PropertyBitmapFilename));

                                break;

                            // Cmp and Mat are restored by copying the Base file over the OR file.
                            case OrFunc.Restore:
                                RestoreOverrideFile(type);
                                break;
                        }
                        break;

                    case OrBitmap.Mat:
                        data.PropertyBitmapFilename = GetSlotFilename("Mat_OR.png");
                        data.PropertyBitmapBaseFilename = GetSlotFilename("Mat_Base.png");
                        switch (data.Op)
                        {
                            case OrFunc.Set:
                                SaveOverrideMat(data.Layer, data.Bound);
                                break;

                            case OrFunc.Restore:
                                RestoreOverrideFile(type);
                                break;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception OverrideBitmapCore:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Names the picture files for header properties. For the binary block property, a Set
        /// during a head-only decode also reads the procedure list out of the block and marks the
        /// skeleton as replaced.
        /// </summary>
        public void OverrideTitleCore(VpScoreInterface data, OrBitmap type)
        {
            data.IsModified = false;
            CurrentBitmapType = type;
            switch (data.CodeProp)
            {
                case CodeProp_AgentCode:
                    data.PropertyBitmapFilename = GetSlotFilename("Binary_OR.png");
                    data.PropertyBitmapBaseFilename = GetSlotFilename("Binary_Base.png");
                    data.IsModified = true;

                    if ((data.Op == OrFunc.Set) && IsDecodeHeadOnly)
                    {
                        LoadProcedureWithBinaryBlock(data.Layer, data.Bound);
                        IsSkeletonModified = true;
                    }
                    break;

                case CodeProp_AgentBanner:
                    data.PropertyBitmapFilename = GetSlotFilename("Title_OR.png");
                    data.PropertyBitmapBaseFilename = GetSlotFilename("Title_Base.png");
                    break;

                case CodeProp_AgentInfo:
                    data.PropertyBitmapFilename = GetSlotFilename("Info_OR.png");
                    data.PropertyBitmapBaseFilename = GetSlotFilename("Info_Base.png");
                    break;
            }
        }

        /// <summary>
        /// Reads back what SaveProcedureWithBinaryBlock wrote, in the same order: header length and
        /// bytes, procedure count, then per procedure its code, int and table counts, ints, four
        /// table parameters and PROC_MAX expanded bytes. The second GetBlock argument (1 or 2)
        /// matches the writer's SetBlock argument, and each value read is copied into request slots
        /// 0, 1 and 2. With indexProc &gt;= 0 only that procedure is read, and no count is
        /// expected.
        /// </summary>
        public void LoadProcedureWithBinaryBlock(CoreBitmapLayer layer, CoreRect bound = null, int indexProc = -1)
        {
            try
            {
                if (bound == null)
                {
                    bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
                }

                int i, j, k, offset, ofsS, ofsE;
                bool flgBinaryState = true;
                // Same block parameters as the writer, with the origin moved to the bound's corner
                // so the block is read where it sits in the score.
                ScoreWriter.SetupBlock(NumBinaryBlock, 1, SeedBinaryBlock, 3, 0, bound.x1, bound.y1);
                // flgBinaryState is true only for the first read, as in the writer.
                offset = ScoreWriter.GetBlock(layer, 2, flgBinaryState);
                flgBinaryState = false;
                // The header is parsed only when its length is positive and no larger than the
                // bitmap's byte count.
                if ((offset > 0) && (offset <= layer.Bitmap.Length))
                {
                    CoreArgument args = new CoreArgument();
                    CoreFileData tmp = new CoreFileData();

                    tmp.Alloc(offset);
                    for (i = 0; i < offset; i++)
                    {
                        tmp.Data[i] = (byte)ScoreWriter.GetBlock(layer, 1, flgBinaryState);
                    }
                    args.LoadCore(tmp);
                    GetHeader(args);
                }

                if (indexProc >= 0)
                {
                    ofsS = ofsE = indexProc;
                }
                else
                {
                    NumberOfProcedure = ScoreWriter.GetBlock(layer, 2, flgBinaryState);
                    // Keeps the count within 0..PROC_MAX.
                    NumberOfProcedure = Math.Max(0, CoreMath.Min(PROC_MAX, NumberOfProcedure));
                    flgBinaryState = false;
                    ofsS = 0;
                    ofsE = NumberOfProcedure - 1;
                    if (NumberOfProcedure > Procedure.Length)
                    {
                        Array.Resize(ref Procedure, NumberOfProcedure);
                    }
                }

                for (i = ofsS; i <= ofsE; i++)
                {
                    Procedure[i].ProcedureCode = ScoreWriter.GetBlock(layer, 1, flgBinaryState);
                    if (indexProc < 0)
                    {
                        // A full read first resets the procedure to its class defaults, so values
                        // not in the block take defaults; a single-procedure read keeps the rest.
                        Default(Procedure[i]);
                    }
                    // Counts are clamped to the array sizes before they are used as loop limits.
                    Procedure[i].NumberOfInt = Math.Max(0, Math.Min(Procedure[i].ParamInt.GetLength(0), ScoreWriter.GetBlock(layer, 2, false)));
                    flgBinaryState = false;
                    int maxTable = Math.Min(Procedure[i].ParamTable.GetLength(0), Procedure[i].TableExpand.GetLength(0));
                    Procedure[i].NumberOfTable = Math.Max(0, Math.Min(maxTable, ScoreWriter.GetBlock(layer, 2, false)));

                    for (j = 0; j < Procedure[i].NumberOfInt; j++)
                    {
                        Procedure[i].ParamInt[j, 2] = Procedure[i].ParamInt[j, 0] = Procedure[i].ParamInt[j, 1] = ScoreWriter.GetBlock(layer, 2, false);
                    }

                    for (j = 0; j < Procedure[i].NumberOfTable; j++)
                    {
                        for (k = 0; k < 4; k++)
                        {
                            // Removes the ValueResolution offset that the writer added.
                            Procedure[i].ParamTable[j, 2, k] = Procedure[i].ParamTable[j, 0, k] = Procedure[i].ParamTable[j, 1, k] = ScoreWriter.GetBlock(layer, 1, false) - ValueResolution;
                        }
                        for (k = 0; k < PROC_MAX; k++)
                        {
                            Procedure[i].TableExpand[j, 2, k] = Procedure[i].TableExpand[j, 0, k] = Procedure[i].TableExpand[j, 1, k] = (byte)ScoreWriter.GetBlock(layer, 1, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception LoadProcedureWithBinaryBlock:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Copies the current list into a new array sized to NumberOfProcedure, allocating each
        /// entry.
        /// </summary>
        public void StorePreviousProcedure()
        {
            try
            {
                PreviousProcedure = new VpProcManager.VpProcSt[NumberOfProcedure];
                for (int i = 0; i < NumberOfProcedure; i++)
                {
                    if (PreviousProcedure[i] == null)
                    {
                        PreviousProcedure[i] = new VpProcSt();
                    }
                    PreviousProcedure[i].Copy(Procedure[i]);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception StorePreviousProcedure:{0}", ex.Message));
            }
        }



        /// <summary>
        /// Deletes one procedure. A wipe or trace is removed together with the brush before it.
        /// That brush's files are deleted, brushes with higher numbers are renumbered down by one
        /// along with their files, and then two deletions run at the brush's position. If no brush
        /// precedes it, nothing is deleted.
        /// </summary>
        public void DeleteProcedure(int indexProc)
        {
            try
            {
                int code = Math.Abs(Procedure[indexProc].ProcedureCode);
                if ((code == PROC_BRUSH_WIPE) || (code == PROC_BRUSH_TRACE))
                {
                    int prevProc = indexProc - 1;
                    if (Math.Abs(Procedure[prevProc].ProcedureCode) != PROC_BRUSH)
                    {
                        Console.WriteLine(string.Format("DeleteClass invalid"));
                        return;
                    }

                    int br = Procedure[prevProc].ParamInt[1, 1];

                    DeleteBrushSub(br, true);

                    // Example: deleting brush 2 of 3 sets brush 3's ParamInt[1,1] to 2 and renames
                    // Brs3_OR.png, Brs3_Base.png, OR3.brs and Base3.brs to number 2.
                    for (int j = 0; j < NumberOfProcedure; j++)
                    {
                        code = Math.Abs(Procedure[j].ProcedureCode);
                        if (code == PROC_BRUSH)
                        {
                            int brTarget = Procedure[j].ParamInt[1, 1];
                            if (brTarget > br)
                            {
                                Procedure[j].ParamInt[1, 1]--;
                                DeleteBrushSub(brTarget, false);
                            }
                        }
                    }

                    // Steps back to the brush and deletes it here; the SetPoint/Del below then
                    // runs again at the same index.
                    indexProc--;// ブラシの場合は、親を削除する
                    Console.WriteLine(string.Format("DeleteProcedure  {0}", Procedure[indexProc].NameProc));
                    SetPoint(indexProc);
                    Del();
                }

                Console.WriteLine(string.Format("DeleteProcedure  {0}", Procedure[indexProc].NameProc));
                SetPoint(indexProc);
                Del();

                Console.WriteLine(string.Format("NumberOfProcedure:{0} NumberOfFlow:{1}", NumberOfProcedure, NumberOfFlow));
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception DeleteProcedure:{0}", ex.Message));
            }
        }

        private void DeleteBrushSub(int suffixBrush, bool isDelete)
        {
            DeleteBrushCore("Brs{0}_OR.png", suffixBrush, isDelete);
            DeleteBrushCore("Brs{0}_Base.png", suffixBrush, isDelete);
            DeleteBrushCore("OR{0}.brs", suffixBrush, isDelete);
            DeleteBrushCore("Base{0}.brs", suffixBrush, isDelete);
        }

        /// <summary>
        /// Deletes the file, or moves it to number - 1 after deleting whatever is already there. A
        /// missing source is skipped, and errors are logged.
        /// </summary>
        private void DeleteBrushCore(string nameFormat, int suffixBrush, bool isDelete)
        {
            try
            {
                string path = GetSlotFilename(string.Format(nameFormat, suffixBrush));
                if (File.Exists(path))
                {
                    if (isDelete)
                    {
                        Console.WriteLine(string.Format("削除ブラシファイル:{0}", path));
                        File.Delete(path);
                    }
                    else
                    {
                        string dstpath = GetSlotFilename(string.Format(nameFormat, suffixBrush - 1));
                        File.Delete(dstpath);
                        Console.WriteLine(string.Format("リネームブラシファイル:{0} -> {1}", path, dstpath));
                        File.Move(path, dstpath);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception DeleteBrushCore:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Inserts a new procedure with default values. For wipe and trace, a new PROC_BRUSH is
        /// inserted first with the procedure right after it, and the brush number is one more than
        /// the number of brushes already present. Other codes are appended at the end.
        /// </summary>
        public void AddProcedure(int codeProc)
        {
            Console.WriteLine("**------------------AddProcedure---------------------**");
            try
            {
                int pointInsert = NumberOfProcedure; // マジックナンバー（大元の数字）
                int br;
                int proc;
                bool isClassExist;

                VpProcSt stNew = new VpProcSt();
                if ((codeProc == PROC_BRUSH_WIPE) || (codeProc == PROC_BRUSH_TRACE))
                {
                    isClassExist = false;
                    br = 1;
                    // Sets the insertion point after the last procedure of the same class,
                    // counting brushes along the way.
                    for (int j = 0; j < NumberOfProcedure; j++)
                    {
                        proc = Math.Abs(Procedure[j].ProcedureCode);
                        if (proc == PROC_BRUSH)
                        {
                            br++;
                        }
                        if (proc == codeProc)
                        {
                            isClassExist = true;
                            pointInsert = j + 1;

                            Console.WriteLine(string.Format("同じクラス"));
                        }
                    }

                    // With no procedure of that class, inserts before the first Blot, Detail or
                    // Render with ParamInt[0,1] of 1, or before a brush that precedes a trace,
                    // whichever comes first; otherwise at the end. For example, [Color, Brush,
                    // Trace, Blot] plus a wipe gives [Color, Brush2, Wipe, Brush, Trace, Blot].
                    if (isClassExist == false)
                    {
                        for (int j = 0; j < NumberOfProcedure; j++)
                        {
                            proc = Math.Abs(Procedure[j].ProcedureCode);
                            if ((proc == PROC_BLOT) || (proc == PROC_DETAIL) || ((proc == PROC_RENDER) && (Procedure[j].ParamInt[0, 1] == 1)))
                            {
                                pointInsert = j;
                                Console.WriteLine(string.Format("このコードの前に入れる:{0} {1}", proc, Procedure[j].NameProc));
                                break;
                            }
                            else if (proc == PROC_BRUSH_TRACE)
                            {
                                if ((j > 0) && (Math.Abs(Procedure[j - 1].ProcedureCode) == PROC_BRUSH))
                                {
                                    pointInsert = j - 1;
                                    Console.WriteLine(string.Format("このコードの前に入れる(PROC_BRUSH)"));
                                    break;
                                }
                            }
                        }
                    }

                    VpProcSt stStart = new VpProcSt();
                    stStart.ProcedureCode = PROC_BRUSH;
                    Default(stStart);
                    stStart.ParamInt[1, 1] = br; // マジックナンバー（大元の数字）

                    Console.WriteLine(string.Format("pointInsert:{0} NumberOfProcedure:{1}", pointInsert, NumberOfProcedure));
                    // Appending at the end shows the current list in a message box before
                    // inserting.
                    if (pointInsert == NumberOfProcedure)
                    {
                        Dump();
                    }

                    SetPoint(pointInsert);
                    Insert(stStart);
                    // The new procedure goes right after its brush.
                    pointInsert++;
                }

                stNew.ProcedureCode = codeProc;
                Default(stNew);
                if (pointInsert == NumberOfProcedure)
                {
                    Dump();
                }

                SetPoint(pointInsert);
                Insert(stNew);

                Console.WriteLine(string.Format("NumberOfProcedure:{0} NumberOfFlow:{1}", NumberOfProcedure, NumberOfFlow));
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception AddProcedure:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Lists the index, name and code of every procedure in a message box.
        /// </summary>
        public void Dump()
        {
            string strMessage = string.Format("NumberOfProcedure:{0}\n", NumberOfProcedure);

            for (int i = 0; i < NumberOfProcedure; i++)
            {
                strMessage += string.Format("Proc:{0}.{1} code:{2}\n", i, Procedure[i].NameProc, Procedure[i].ProcedureCode);
            }

            MessageBox.Show(strMessage);

        }

        /// <summary>
        /// Deletes wipe and trace procedures beyond the number of their class regions found in the
        /// score, for classes that appeared (count &gt;= 0). The scan restarts after each deletion
        /// because DeleteProcedure shifts positions. For example, one trace region and two traces
        /// in the list removes the second trace and its brush.
        /// </summary>
        public void TrimProcedureWithScore()
        {
            int[] detectedInstance = new int[NumberOfBase];
            bool isDeleted;

            do
            {
                isDeleted = false;
                for (int nInstance = 0; nInstance < NumberOfBase; nInstance++)
                {
                    detectedInstance[nInstance] = 0; // マジックナンバー（大元の数字）
                }

                for (int i = 0; i < NumberOfProcedure; i++)
                {
                    int code = Math.Abs(Procedure[i].ProcedureCode);

                    detectedInstance[code]++;

                    if (DetectedInstance[code] >= 0) // マジックナンバー（大元の数字）
                    {
                        if ((code == PROC_BRUSH_WIPE) || (code == PROC_BRUSH_TRACE))
                        {
                            if (detectedInstance[code] > DetectedInstance[code])
                            {
                                DeleteProcedure(i);
                                isDeleted = true;
                                break;
                            }
                        }
                    }
                }

            } while (isDeleted);
        }

        /// <summary>
        /// Makes negative procedure codes positive, showing a message box for each one found.
        /// </summary>
        public void ResetFlagProcedureCode()
        {
            for (int iProc = 0; iProc < NumberOfProcedure; iProc++)
            {
                if (Procedure[iProc].ProcedureCode < 0)
                {
                    MessageBox.Show("負値コード");
                    Procedure[iProc].ProcedureCode = Math.Abs(Procedure[iProc].ProcedureCode);
                }
            }
        }

        /// <summary>
        /// For wipe or trace classes that occur more than once, sets ParamInt[6,1] of the brush
        /// before each one. Traces get 950, and the k-th of n wipes, counted from 0, gets 1000 -
        /// 100*k/(n-1). With three wipes, for example, the values are 1000, 950 and 900.
        /// </summary>
        public void CorrectBrushScalePower()
        {
            int[] detectedInstance = new int[NumberOfBase];
            int[] detectedInstance2 = new int[NumberOfBase];

            for (int i = 0; i < NumberOfBase; i++)
            {
                detectedInstance[i] = 0;
            }
            for (int i = 0; i < NumberOfProcedure; i++)
            {
                int code = Math.Abs(Procedure[i].ProcedureCode);
                detectedInstance[code]++;
            }
            for (int i = 0; i < NumberOfBase; i++)
            {
                detectedInstance2[i] = 0;
            }
            for (int i = 0; i < NumberOfProcedure; i++)
            {
                int code = Math.Abs(Procedure[i].ProcedureCode);
                if ((code == PROC_BRUSH_WIPE) || (code == PROC_BRUSH_TRACE))
                {
                    if (detectedInstance[code] > 1)
                    {
                        if (i > 0)
                        {
                            VpProcSt prevProc = Procedure[i - 1];
                            int prevCode = Math.Abs(prevProc.ProcedureCode);
                            if (prevCode == PROC_BRUSH) // マジックナンバー（大元の数字）
                            {
                                int paramIndex = 6; // マジックナンバー（大元の数字）
                                int power = prevProc.ParamInt[paramIndex, 1];
                                if (code == PROC_BRUSH_TRACE)
                                {
                                    power = 950;
                                }
                                else
                                {
                                    power = 1000 + (-100 * detectedInstance2[code] / (detectedInstance[code] - 1));
                                }
                                prevProc.ParamInt[paramIndex, 1] = power;
                            }
                        }
                    }
                }
                // Counted after use, so k is the number of earlier procedures with that code.
                detectedInstance2[code]++;
            }
        }

        /// <summary>
        /// Copies Base.cmp or Base.mat over the OR file; other types do nothing.
        /// </summary>
        public void RestoreOverrideFile(OrBitmap type)
        {
            string pathBase, pathTarget;
            switch (type)
            {
                case OrBitmap.Cmp:
                    pathBase = GetSlotFilename("Base.cmp");
                    pathTarget = GetSlotFilename("OR.cmp");
                    AppFile.Load(pathBase);
                    AppFile.Save(pathTarget);
                    break;

                case OrBitmap.Mat:
                    pathBase = GetSlotFilename("Base.mat");
                    pathTarget = GetSlotFilename("OR.mat");
                    AppFile.Load(pathBase);
                    AppFile.Save(pathTarget);
                    break;
            }
        }

        /// <summary>
        /// Crops the bound from the layer into BitmapOverrideBrush, converts it with
        /// BrushConvertFromRgba, encodes it as a VpBrush and writes OR{CurrentSuffixBrush}.brs. A
        /// null bound means the whole layer.
        /// </summary>
        public unsafe void SaveOverrideBrush(CoreBitmapLayer layer, CoreRect bound = null)
        {
            try
            {
                if (layer == null)
                {
                    Console.WriteLine(string.Format("Err MakeNewBrush layer:null"));
                    return;
                }

                if (bound == null)
                {
                    bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
                }
                CoreFileDT oFileDt = new CoreFileDT();
                CoreFileData tmp = oFileDt.FileData;

                BitmapOverrideBrush.Setup(bound.Width(), bound.Height(), 4, false); // マジックナンバー（大元の数字）
                BitmapOverrideBrush.CopyMove(layer, 4, 0, null, 0, bound, null); // マジックナンバー（大元の数字）

                BrushConvertFromRgba(BitmapOverrideBrush);

                VpBrush brush = new VpBrush();
                int chMask = 252;
                brush.Encode(BitmapOverrideBrush, chMask);
                brush.SaveCore(oFileDt.FileData);

                string path = GetSlotFilename(string.Format("OR{0}.brs", CurrentSuffixBrush));
                oFileDt.Save(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SaveOverrideBrush:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Writes OR.mat. The file starts with twelve Int32 header values (seven zeros, width,
        /// height, three zeros), followed by one byte per pixel: the first (blue) byte of each
        /// pixel in the bound, row by row.
        /// </summary>
        public unsafe void SaveOverrideMat(CoreBitmapLayer layer, CoreRect bound = null)
        {
            try
            {
                if (layer == null)
                {
                    Console.WriteLine(string.Format("Err SaveOverrideMat layer:null"));
                    return;
                }

                if (bound == null)
                {
                    bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
                }
                CoreFileDT fileDt = new CoreFileDT();
                CoreFileData tmp = fileDt.FileData;

                tmp.InitPointer();
                tmp.SetInt32(0); // スキャン解像度
                tmp.SetInt32(0); // インク温度感度
                tmp.SetInt32(0); // インク色差感度
                tmp.SetInt32(0); // 油分への反応度
                tmp.SetInt32(0); // 表面対裏面の反応効率
                tmp.SetInt32(0); // ペーパーインク量補正
                tmp.SetInt32(0); // インク略奪型インク量補正
                tmp.SetInt32(bound.Width());
                tmp.SetInt32(bound.Height());
                tmp.SetInt32(0);
                tmp.SetInt32(0);
                tmp.SetInt32(0);

                fixed (byte* pSrc = &layer.Bitmap[0])
                {
                    byte* p;
                    for (int y = bound.y1; y < bound.y2; y++)
                    {
                        p = pSrc + layer.GetIndex(bound.x1, y);
                        for (int x = bound.x1; x < bound.x2; x++)
                        {
                            tmp.SetByte(*p);
                            p += layer.SizeP;
                        }
                    }
                }

                string path = GetSlotFilename("OR.mat");
                fileDt.Save(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SaveOverrideMat:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Builds OR.cmp from a 200 x 200 grid of sample points spread evenly over the bound, so a
        /// 100-pixel-tall bound samples each row twice. Pixels are passed to the color map as r, g,
        /// b, taken from the BGR bytes.
        /// </summary>
        public unsafe void SaveOverrideCmap(CoreBitmapLayer layer, CoreRect bound = null)
        {
            try
            {
                if (layer == null)
                {
                    Console.WriteLine(string.Format("Err SaveOverrideCmap layer:null"));
                    return;
                }

                if (bound == null)
                {
                    bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
                }

                CoreFileDT fileDt = new CoreFileDT();
                CoreFileData tmp = fileDt.FileData;

                CoreColorMap cmap = new CoreColorMap();
                cmap.InitSrc();
                fixed (byte* pSrc = &layer.Bitmap[0])
                {
                    byte* p;
                    int x, y;
                    for (int i = 0; i < 200; i++)// マジックナンバー（大元の数字）
                    {
                        y = bound.y1 + (bound.Height() * i / 200); // マジックナンバー（大元の数字）
                        for (int j = 0; j < 200; j++)// マジックナンバー（大元の数字）
                        {
                            x = bound.x1 + (bound.Width() * j / 200); // マジックナンバー（大元の数字）
                            p = pSrc + layer.GetIndex(x, y);
                            cmap.AddSrc(p[2], p[1], p[0]);
                        }
                    }
                }
                // The source set is fixed before the request set is started and filled.
                cmap.FixSrc();
                cmap.InitReq();
                cmap.AddReq();
                cmap.SaveCore(fileDt.FileData);

                string path = GetSlotFilename("OR.cmp");
                Console.WriteLine(string.Format("SaveOverrideCmap:{0}", path));
                fileDt.Save(path);
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SaveOverrideCmap:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Rewrites each pixel to a gray level plus a value in byte 3: the gray is g and byte 3 is
        /// max(0, r - b). For example, (b 10, g 200, r 90) becomes (200, 200, 200, 80).
        /// </summary>
        public unsafe void BrushFormatInToOut(CoreBitmapLayer layer)
        {
            int x, y, r, g, b, f, a;

            fixed (byte* pDst = &layer.Bitmap[0])
            {
                for (y = 0; y < layer.SizeY; ++y)
                {
                    byte* p = pDst + layer.GetIndex(0, y);
                    for (x = 0; x < layer.SizeX; ++x)
                    {
                        b = p[0];
                        g = p[1];
                        r = p[2];
                        f = Math.Max(0, r - b);
                        a = g;

                        p[0] = (byte)a;
                        p[1] = (byte)a;
                        p[2] = (byte)a;
                        p[3] = (byte)f;

                        p += layer.SizeP;
                    }
                }
            }
        }


        /// <summary>
        /// Converts an RGBA brush picture into the brush layout. Byte 3 becomes 255 and byte 1 the
        /// luminance. Bytes 2 and 0 come from a code layer that uses the source alpha to separate
        /// outside transparency, enclosed transparent holes and opaque pixels.
        /// </summary>
        public unsafe void BrushConvertFromRgba(CoreBitmapLayer layer, CoreRect bound = null)
        {
            if (bound == null)
            {
                bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
            }

            int i, j, acode;
            CoreBitmapLayer code = new CoreBitmapLayer(10);
            code.Setup(bound.Width(), bound.Height(), 4, false); // マジックナンバー（大元の数字）

            // The code layer starts with byte 2 at 0xff and byte 0 at 0. The Copy call then fills
            // byte 3 from the source, and the rest of the method treats byte 3 as the alpha.
            code.Set(0xff, 2, null); // マジックナンバー（大元の数字）
            code.Set(0x00, 0, null); // マジックナンバー（大元の数字）

            code.Copy(layer, 1, 3, null, 3, bound);	// マジックナンバー（大元の数字）

            fixed (byte* pTgt = &layer.Bitmap[0], pCode = &code.Bitmap[0])
            {

                // Transparent pixels on the left and right edges, then on the top and bottom
                // edges, start fills that clear byte 2 over the transparent area connected to the
                // border.
                for (i = 0; i < code.SizeY; i++)
                {
                    j = 0;
                    byte* qx = pCode + code.GetIndex(j, i);
                    if (qx[3] == 0) // マジックナンバー（大元の数字）
                    {
                        BrushEncodeFill(code, j, i);
                    }
                    j = code.SizeX - 1;
                    qx = pCode + code.GetIndex(j, i);
                    if (qx[3] == 0) // マジックナンバー（大元の数字）
                    {
                        BrushEncodeFill(code, j, i);
                    }
                }


                for (j = 0; j < code.SizeX; j++)
                {
                    i = 0;
                    byte* qy = pCode + code.GetIndex(j, i);
                    if (qy[3] == 0) // マジックナンバー（大元の数字）
                    {
                        BrushEncodeFill(code, j, i);
                    }
                    i = code.SizeY - 1;
                    qy = pCode + code.GetIndex(j, i);
                    if (qy[3] == 0) // マジックナンバー（大元の数字）
                    {
                        BrushEncodeFill(code, j, i);
                    }
                }

                // Formatにおいて、描画色付き領域をAlfa扱いになっているが、
                // アウトァイン指定が無い場合は、色付領域周辺はAlfa扱いにならないため
                // 無色領域すべてに０セット後、ペイントプロセスで強制的に
                for (i = 0; i < code.SizeY; i++)
                {
                    // After the border fills, byte 2 is still nonzero on opaque pixels and on
                    // transparent holes the border fills did not reach. Holes get 0xff in bytes 2
                    // and 0, and opaque pixels get their alpha in byte 2.
                    byte* qx = pCode + code.GetIndex(0, i);
                    for (j = 0; j < code.SizeX; j++)
                    {
                        if (qx[2] > 0)
                        {
                            acode = qx[3];
                            if (acode == 0)
                            {
                                qx[2] = 0xff; // マジックナンバー（大元の数字）
                                qx[0] = 0xff; // マジックナンバー（大元の数字）
                            }
                            else
                            {
                                qx[2] = (byte)acode;
                            }
                        }
                        qx += code.SizeP;
                    }
                }

                for (i = bound.y1; i < bound.y2; i++)
                {
                    byte* sx = pTgt + layer.GetIndex(bound.x1, i);
                    byte* qx = pCode + code.GetIndex(0, i - bound.y1);
                    for (j = bound.x1; j < bound.x2; j++)
                    {
                        // Luminance with weights 77, 151 and 28, which sum to 256, divided by
                        // PROC_MAX.
                        int acolor = ((sx[2] * 77) + (sx[1] * 151) + (sx[0] * 28)) / PROC_MAX; // マジックナンバー（大元の数字）
                        // Pixels cleared by the border fill get a neutral 128 instead.
                        if (qx[2] == 0)
                        {
                            acolor = 128;// マジックナンバー（大元の数字）
                        }

                        sx[3] = 0xff; // マジックナンバー（大元の数字）
                        sx[2] = qx[2];
                        sx[1] = (byte)acolor;
                        sx[0] = qx[0];

                        sx += layer.SizeP;
                        qx += code.SizeP;
                    }
                }
            }
        }



        /// <summary>
        /// Scanline flood fill over pixels with byte 3 == 0 and byte 2 != 0; clearing byte 2 also
        /// marks a pixel as visited. RegionPropertyFill empties the shared PropertySeed stack
        /// before it calls DecodeProperty, so a conversion reached from there starts from an empty
        /// stack.
        /// </summary>
        private unsafe void BrushEncodeFill(CoreBitmapLayer layer, int x, int y)
        {
            NumberOfPropertySeed = 1;// マジックナンバー（大元の数字）
            PropertySeed[0].x = x;
            PropertySeed[0].y = y;

            fixed (byte* pDst = &layer.Bitmap[0])
            {

                while (NumberOfPropertySeed > 0)
                {
                    NumberOfPropertySeed--;
                    int xx = PropertySeed[NumberOfPropertySeed].x;
                    y = PropertySeed[NumberOfPropertySeed].y;
                    byte* qx = pDst + layer.GetIndex(xx, y);
                    if ((qx[3] == 0) && (qx[2] != 0))
                    {
                        qx[2] = 0x00; // マジックナンバー（大元の数字）
                        byte* rx = qx - layer.SizeP;
                        // Extends the run left and right from the seed, then queues the unvisited
                        // runs directly above and below it.
                        for (x = xx - 1; x >= 0; x--)
                        {
                            if ((rx[3] != 0) || (rx[2] == 0)) // マジックナンバー（大元の数字）
                            {
                                break;
                            }
                            rx[2] = 0x00; // マジックナンバー（大元の数字）
                            rx -= layer.SizeP;
                        }
                        int x1 = x + 1;
                        rx = qx + layer.SizeP;
                        for (x = xx + 1; x < layer.SizeX; x++)
                        {
                            if ((rx[3] != 0) || (rx[2] == 0)) // マジックナンバー（大元の数字）
                            {
                                break;
                            }
                            rx[2] = 0x00; // マジックナンバー（大元の数字）
                            rx += layer.SizeP;
                        }
                        int x2 = x - 1;
                        if (y > 0)
                        {
                            BrushEncodeFillSearch(layer, x1, x2, y - 1);
                        }
                        if (y < layer.SizeY - 1)
                        {
                            BrushEncodeFillSearch(layer, x1, x2, y + 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes one seed for each run of fillable pixels between x1 and x2 on row y, and grows
        /// the stack by 1000 when it is full.
        /// </summary>
        private unsafe void BrushEncodeFillSearch(CoreBitmapLayer layer, int x1, int x2, int y)
        {
            int x;
            bool inRun = false;

            fixed (byte* pDst = &layer.Bitmap[0])
            {

                byte* qx = pDst + layer.GetIndex(x1, y);
                for (x = x1; x <= x2; x++)
                {
                    if (inRun == false)
                    {
                        if ((qx[3] == 0) && (qx[2] != 0))// マジックナンバー（大元の数字）
                        {
                            inRun = true;
                            PropertySeed[NumberOfPropertySeed].x = x;
                            PropertySeed[NumberOfPropertySeed].y = y;
                            NumberOfPropertySeed++;

                            if (NumberOfPropertySeed >= PropertySeed.Length)
                            {
                                Array.Resize(ref PropertySeed, NumberOfPropertySeed + 1000); // マジックナンバー（大元の数字）
                            }
                        }
                    }
                    else if ((qx[3] != 0) || (qx[2] == 0)) // マジックナンバー（大元の数字）
                    {
                        inRun = false;
                    }

                    qx += layer.SizeP;
                }
            }
        }

        /// <summary>
        /// Draws a horizontal bar: white background, blue fill over the share val / divide of the
        /// width, and a black marker column, on the left for positive values and on the right for
        /// negative ones. For example, width 128, divide 100 and val 50 fill columns 0..63, with
        /// column 0 black. SearchPropertyVolume reads the fill share back and takes the right-hand
        /// marker as the sign.
        /// </summary>
        public unsafe void EncodeBar(CoreBitmapLayer layer, CoreRect bound, int val, int divide)
        {
            if (bound == null)
            {
                bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
            }

            bound.CenterX();
            int x, y, b, g, r;
            fixed (byte* pDst = &layer.Bitmap[0])
            {

                for (x = bound.x1; x < bound.x2; x++)
                {
                    for (y = bound.y1; y < bound.y2; y++)
                    {
                        byte* qx = pDst + layer.GetIndex(x, y);
                        if (val >= 0)
                        {
                            // Zero draws no marker, leaving the bar all white.
                            if ((x == bound.x1) && (val != 0)) // マジックナンバー（大元の数字）
                            {
                                b = 0; // マジックナンバー（大元の数字）
                                g = 0; // マジックナンバー（大元の数字）
                                r = 0; // マジックナンバー（大元の数字）
                            }
                            else if (((x - bound.x1) * divide) < (bound.Width() * val))
                            {
                                b = ColorBar_B;
                                g = ColorBar_G;
                                r = ColorBar_R;
                            }
                            else
                            {
                                b = 255; // マジックナンバー（大元の数字）
                                g = 255; // マジックナンバー（大元の数字）
                                r = 255; // マジックナンバー（大元の数字）
                            }
                        }
                        else
                        {
                            // For negative values the right column is black and the fill grows
                            // from the right.
                            if (x == bound.x2 - 1) // マジックナンバー（大元の数字）
                            {
                                b = 0; // マジックナンバー（大元の数字）
                                g = 0; // マジックナンバー（大元の数字）
                                r = 0; // マジックナンバー（大元の数字）
                            }
                            else if (((bound.x2 - 1 - x) * divide) < (bound.Width() * -val))
                            {
                                b = ColorBar_B;
                                g = ColorBar_G;
                                r = ColorBar_R;
                            }
                            else
                            {
                                b = 255; // マジックナンバー（大元の数字）
                                g = 255; // マジックナンバー（大元の数字）
                                r = 255; // マジックナンバー（大元の数字）
                            }
                        }

                        qx[0] = (byte)b;
                        qx[1] = (byte)g;
                        qx[2] = (byte)r;
                    }
                }
            }
        }

        /// <summary>
        /// Draws a curve as a column chart. Column x shows table entry PROC_MAX*(x - x1)/width and
        /// is filled on rows whose scaled position PROC_MAX*(y - y1)/height is below that entry.
        /// The last column shows entry 255, raised by one when it is above 0. DecodePropertyTable
        /// reads the chart back by finding the first white pixel in each column.
        /// </summary>
        public unsafe void EncodeTable(CoreBitmapLayer layer, CoreRect bound, byte[] tbl)
        {
            if (bound == null)
            {
                bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
            }

            int x, y, b, g, r;
            fixed (byte* pDst = &layer.Bitmap[0])
            {
                for (x = bound.x1; x < bound.x2; ++x)
                {
                    for (y = bound.y1; y < bound.y2; ++y)
                    {
                        byte* qx = pDst + layer.GetIndex(x, y);
                        int yy = PROC_MAX * (y - bound.y1) / bound.Height();
                        int h = tbl[PROC_MAX * (x - bound.x1) / bound.Width()];
                        if ((x > bound.CenterX()) && (x == bound.x2 - 1))
                        {
                            h = tbl[255];
                            if (h > 0)
                                ++h;
                        }
                        if (yy < h)
                        {
                            b = ColorTable_B;
                            g = ColorTable_G;
                            r = ColorTable_R;
                        }
                        else
                        {
                            b = 255; // マジックナンバー（大元の数字）
                            g = 255; // マジックナンバー（大元の数字）
                            r = 255; // マジックナンバー（大元の数字）
                        }

                        qx[0] = (byte)b;
                        qx[1] = (byte)g;
                        qx[2] = (byte)r;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the layer version to a System.Drawing bitmap by copying it into a layer and
        /// back.
        /// </summary>
        public void CorrectColorInRecipe(System.Drawing.Bitmap bitmap)
        {
            CoreBitmapLayer layer = new CoreBitmapLayer(4);
            layer.Setup(bitmap.Width, bitmap.Height, 4, false); // マジックナンバー（大元の数字）
            CoreBitmapLayerDT.Input(layer, bitmap, null, 0, 0, null, true);
            CorrectColorInRecipe(layer);
            CoreBitmapLayerDT.Output(layer, bitmap, null, 0, 0, null, true);
            layer = null;
        }

        /// <summary>
        /// Shifts the blue of every gray pixel by one (up, or down for 255), so the picture has no
        /// gray pixels. DecodeScore turns only gray pixels into seedable codes, so pictures treated
        /// this way do not form class or property regions. For example, (128, 128, 128) gets blue
        /// 129.
        /// </summary>
        public unsafe void CorrectColorInRecipe(CoreBitmapLayer layer, CoreRect bound = null)
        {
            if (layer == null)
            {
                Console.WriteLine(string.Format("Err SaveOverrideCmap layer:null"));
                return;
            }

            if (bound == null)
            {
                bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);// マジックナンバー（大元の数字）
            }

            int x, y, r, g, b;
            fixed (byte* pDst = &layer.Bitmap[0])
            {

                for (y = 0; y < layer.SizeY; ++y)
                {
                    byte* p = pDst + layer.GetIndex(0, y);
                    for (x = 0; x < layer.SizeX; ++x)
                    {
                        b = p[0];
                        g = p[1];
                        r = p[2];
                        if ((r == g) && (g == b))
                        {
                            if (r < 255)// マジックナンバー（大元の数字）
                            {
                                p[0] = (byte)(r + 1);
                            }
                            else
                            {
                                p[0] = (byte)(r - 1);
                            }

                            p[1] = (byte)r;
                            p[2] = (byte)r;
                        }

                        p += layer.SizeP;
                    }
                }
            }
        }

        #endregion

        // ==============================================================
        // 描画処理
        // ==============================================================

        public void EncodeAddClass(int codeProc, int sizeX, int sizeY, int instance, int posX, int posY)
        {
            int x1, y1, x2, y2;
            CoreRect rect = new CoreRect();

            // Class box: from posX + 5 to posX + sizeX - 5 across and from posY - sizeY to posY -
            // 5, filled with gray 192 in all three color channels.
            x1 = posX + 5;// マジックナンバー（大元の数字）
            y1 = posY - sizeY;
            x2 = x1 + sizeX - 10;// マジックナンバー（大元の数字）
            y2 = y1 + sizeY - 5;// マジックナンバー（大元の数字）

            rect.Set(x1, y1, x2, y2);
            BitmapScore.Set(ColorClass, 0, rect);
            BitmapScore.Set(ColorClass, 1, rect);
            BitmapScore.Set(ColorClass, 2, rect);

            // Class picture, 10 pixels in from the left and 10 above posY.
            x1 = posX + 10; // マジックナンバー（大元の数字）
            y1 = posY - 10 - BitmapPictClass[codeProc].SizeY;// マジックナンバー（大元の数字）
            x2 = x1 + BitmapPictClass[codeProc].SizeX;
            y2 = y1 + BitmapPictClass[codeProc].SizeY;

            rect.Set(x1, y1, x2, y2);
            BitmapScore.CopyMove(BitmapPictClass[codeProc], 3, 0, rect, 0, null, null); // マジックナンバー（大元の数字）

            // The first instance draws no suffix. Instance n draws BitmapPictSuffix[n - 1], which
            // DecodeClass reads back as SuffixClass n.
            instance--;
            if (instance > 0)
            {
                x1 = x2 + 5;// マジックナンバー（大元の数字）
                x2 = x1 + BitmapPictSuffix[instance].SizeX;
                y2 = y1 + BitmapPictSuffix[instance].SizeY;

                rect.Set(x1, y1, x2, y2);
                BitmapScore.CopyMove(BitmapPictSuffix[instance], 3, 0, rect, 0, null, null); // マジックナンバー（大元の数字）
            }
        }

        /// <summary>
        /// Measures one property and, unless isCalcSize is set, draws it: a gray 116 box with the
        /// property picture on the left and the value layer to its right. The reported footprint is
        /// 20 pixels wider and 5 taller than the box.
        /// </summary>
        public void EncodeAddProperty(bool isCalcSize, int codeProp, CoreBitmapLayer layerProp, int posX, int posY, out int sizeX, out int sizeY)
        {
            try
            {
                // Pictures are stored at code - 1.
                codeProp--;
                sizeX = BitmapPictProperty[codeProp].SizeX + layerProp.SizeX + 35; // マジックナンバー（大元の数字）
                sizeY = Math.Max(BitmapPictProperty[codeProp].SizeY, layerProp.SizeY) + 15;// マジックナンバー（大元の数字）

                if (isCalcSize == false)
                {
                    int x1, y1, x2, y2, sx, sy;
                    CoreRect rect = new CoreRect();

                    sx = BitmapPictProperty[codeProp].SizeX + layerProp.SizeX + 15; // マジックナンバー（大元の数字）
                    sy = Math.Max(BitmapPictProperty[codeProp].SizeY, layerProp.SizeY) + 10; // マジックナンバー（大元の数字）

                    x1 = posX + 10;// マジックナンバー（大元の数字）
                    y1 = posY - sy - 5;// マジックナンバー（大元の数字）
                    x2 = x1 + sx;
                    y2 = y1 + sy;

                    rect.Set(x1, y1, x2, y2);
                    BitmapScore.Set(ColorProperty, 0, rect);
                    BitmapScore.Set(ColorProperty, 1, rect);
                    BitmapScore.Set(ColorProperty, 2, rect);

                    sx = BitmapPictProperty[codeProp].SizeX;
                    sy = BitmapPictProperty[codeProp].SizeY;

                    x1 = posX + 15; // マジックナンバー（大元の数字）
                    y1 = posY - sy - 10;// マジックナンバー（大元の数字）
                    x2 = x1 + sx;
                    y2 = y1 + sy;

                    rect.Set(x1, y1, x2, y2);
                    BitmapScore.CopyMove(BitmapPictProperty[codeProp], 3, 0, rect, 0, null, null); // マジックナンバー（大元の数字）

                    sx = layerProp.SizeX;
                    sy = layerProp.SizeY;

                    x1 = x2 + 5; // マジックナンバー（大元の数字）
                    y1 = posY - sy - 10;// マジックナンバー（大元の数字）
                    x2 = x1 + sx;
                    y2 = y1 + sy;

                    rect.Set(x1, y1, x2, y2);
                    BitmapScore.CopyMove(layerProp, 4, 0, rect, 0, null, null); // マジックナンバー（大元の数字）
                }
            }
            catch (Exception ex)
            {
                // On an exception the size is reported as zero.
                sizeX = sizeY = 0;
                Console.WriteLine(string.Format("exception EncodeAddProperty:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Writes the header and procedure list into ScoreWriter's block in the order
        /// LoadProcedureWithBinaryBlock reads it. Values are taken from request slot 1, and
        /// ValueResolution is added to table parameters. The whole sequence runs twice with
        /// identical content, and the pass flag given to SetBlock and SetBlockFinish is true only
        /// on the first pass. With indexProc &gt;= 0 only that procedure is written and the count
        /// is omitted.
        /// </summary>
        public void SaveProcedureWithBinaryBlock(int indexProc = -1)
        {
            try
            {
                // Origin 0,0; the reader passes the block's position in the score instead.
                ScoreWriter.SetupBlock(NumBinaryBlock, 1, SeedBinaryBlock, 3, 0, 0, 0);

                int i, j, k, ofsS, ofsE;
                for (i = 0; i < 2; ++i)
                {
                    bool flgBinaryState = true;
                    CoreArgument args = new CoreArgument();
                    args.SetStart();
                    SetHeader(args);
                    CoreFileData tmp = new CoreFileData();
                    args.SaveCore(tmp);
                    ScoreWriter.SetBlock(tmp.Data.Length, 2, (i == 0), flgBinaryState);
                    flgBinaryState = false;
                    for (j = 0; j < tmp.Data.Length; j++)
                    {
                        ScoreWriter.SetBlock(tmp.Data[j], 1, (i == 0), flgBinaryState);
                    }

                    if (indexProc < 0)
                    {
                        ScoreWriter.SetBlock(NumberOfProcedure, 2, (i == 0), flgBinaryState);
                        flgBinaryState = false;
                    }

                    if (indexProc >= 0)
                    {
                        ofsS = ofsE = indexProc;
                    }
                    else
                    {
                        ofsS = 0;
                        ofsE = NumberOfProcedure - 1;
                    }

                    for (k = ofsS; k <= ofsE; k++)
                    {
                        ScoreWriter.SetBlock(Procedure[k].ProcedureCode, 1, (i == 0), flgBinaryState);
                        ScoreWriter.SetBlock(Procedure[k].NumberOfInt, 2, (i == 0), false);
                        flgBinaryState = false;
                        ScoreWriter.SetBlock(Procedure[k].NumberOfTable, 2, (i == 0), false);

                        int w = 1;
                        for (j = 0; j < Procedure[k].NumberOfInt; j++)
                        {
                            ScoreWriter.SetBlock(Procedure[k].ParamInt[j, w], 2, (i == 0), false);
                        }

                        for (j = 0; j < Procedure[k].NumberOfTable; j++)
                        {
                            for (int c = 0; c < 4; c++)// マジックナンバー（大元の数字）
                            {
                                int val = Procedure[k].ParamTable[j, w, c] + ValueResolution;
                                ScoreWriter.SetBlock(val, 1, (i == 0), false);
                            }
                            for (int c = 0; c < PROC_MAX; c++)
                            {
                                ScoreWriter.SetBlock(Procedure[k].TableExpand[j, w, c], 1, (i == 0), false);
                            }
                        }
                    }

                    ScoreWriter.SetBlockFinish(i == 0);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception CoreScore::SetBlock:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Tells whether BitmapScore contains an exact BGR copy of the header class picture,
        /// BitmapPictClass[0], anywhere; the search stops at the first match.
        /// </summary>
        public unsafe bool IsScoreImage()
        {
            int x, y, r, w, h;

            CoreBitmapLayer picture = BitmapPictClass[0];
            w = picture.SizeX;
            h = picture.SizeY;

            fixed (byte* qSrc = &BitmapScore.Bitmap[0], qTag = &picture.Bitmap[0])
            {
                for (y = BitmapScore.SizeY - h - 1; y >= 0; y--)
                {
                    for (x = 0; x < BitmapScore.SizeX - w - 1; x++)
                    {
                        byte* qs = qSrc + BitmapScore.GetIndex(x, y);
                        bool isMatch = true;
                        for (r = 0; (r < h) && isMatch; r++)
                        {
                            byte* qx;
                            byte* qy = qs + (r * BitmapScore.SizeL);
                            qx = qTag + picture.GetIndex(0, r);
                            for (int i = 0; i < w; i++)
                            {
                                if ((qy[2] != qx[2]) || (qy[1] != qx[1]) || (qy[0] != qx[0]))
                                {
                                    isMatch = false;
                                    break;
                                }
                                qy += BitmapScore.SizeP;
                                qx += picture.SizeP;
                            }
                        }
                        if (isMatch)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same search for BitmapPictProperty[4], the picture of property code 5.
        /// </summary>
        public unsafe bool IsFullScoreImage()
        {
            int x, y, r, w, h;

            CoreBitmapLayer picture = BitmapPictProperty[4];
            w = picture.SizeX;
            h = picture.SizeY;

            fixed (byte* qSrc = &BitmapScore.Bitmap[0], qTag = &picture.Bitmap[0])
            {
                for (y = BitmapScore.SizeY - h - 1; y >= 0; y--)
                {
                    for (x = 0; x < BitmapScore.SizeX - w - 1; x++)
                    {
                        byte* qs = qSrc + BitmapScore.GetIndex(x, y);
                        bool isMatch = true;
                        for (r = 0; (r < h) && isMatch; r++)
                        {
                            byte* qx;
                            byte* qy = qs + (r * BitmapScore.SizeL);
                            qx = qTag + picture.GetIndex(0, r);
                            for (int i = 0; i < w; i++)
                            {
                                if ((qy[2] != qx[2]) || (qy[1] != qx[1]) || (qy[0] != qx[0]))
                                {
                                    isMatch = false;
                                    break;
                                }
                                qy += BitmapScore.SizeP;
                                qx += picture.SizeP;
                            }
                        }
                        if (isMatch)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decodes BitmapScore into Procedure[]. Pixels are first turned into codes (gray level,
        /// white as 254, colored as 255) with their flags cleared. Then each unvisited pixel with
        /// code 1..254, bottom row first, seeds a class region fill whose contents are decoded.
        /// Finally the list is trimmed, corrected and hashed. Returns false when the header picture
        /// is not found or on an error.
        /// </summary>
        public unsafe bool DecodeScore(bool isDecodeHeadOnly)
        {
            try
            {
                int x, y, r, g, b;
                bool flgContainHeader = false;
                this.ScoreID = ""; // 受信したスコアをもとに計算するため、初期化する
                ScoreStatus = SCORE_STATUS.Error;

                if (!IsScoreImage())
                {
                    Console.WriteLine("Invalid score image.");
                    return false;
                }

                IsDecodeHeadOnly = isDecodeHeadOnly;
                IsSkeletonModified = false;

                ResetFlagProcedureCode();

                // -1 marks classes not yet seen in this score.
                for (int i = 0; i < NumberOfBase; ++i)
                {
                    DetectedInstance[i] = -1;
                }

                // Score内容の抽出前処理
                fixed (byte* pScore = &BitmapScore.Bitmap[0])
                {
                    for (y = 0; y < this.BitmapScore.SizeY; ++y)
                    {
                        byte* qx = pScore + BitmapScore.GetIndex(0, y);
                        for (x = 0; x < BitmapScore.SizeX; ++x)
                        {
                            r = qx[2];
                            g = qx[1];
                            b = qx[0];

                            if ((r == g) && (g == b))
                            {
                                // White becomes 254, so 255 stays reserved for colored pixels.
                                if (r == 255)
                                {
                                    r = 254;
                                }
                                qx[4] = (byte)r; // マジックナンバー（大元の数字）
                            }
                            else
                            {
                                qx[4] = 255; // マジックナンバー（大元の数字）
                            }

                            qx[5] = 0; // マジックナンバー（大元の数字）
                            qx += BitmapScore.SizeP;
                        }
                    }

                    for (y = BitmapScore.SizeY - 1; y >= 0; --y)
                    {
                        for (x = 0; x < BitmapScore.SizeX; ++x)
                        {
                            byte* qx = pScore + BitmapScore.GetIndex(x, y);
                            if (qx[5] == 0)
                            {
                                byte code = qx[4];
                                // Black (0) and colored (255) pixels never seed a region.
                                if ((code > 0) && (code < 255))
                                {
                                    RegionClassFill(x, y, code);

                                    // In a head-only decode, the first header region sets the
                                    // flag, and the first non-header region after it ends decoding
                                    // with success.
                                    if (IsDecodeHeadOnly)
                                    {
                                        if (IndexClass == 0)
                                        {
                                            flgContainHeader = true;
                                        }
                                        else if (flgContainHeader)
                                        {
                                            // ヘッダおよびベースIDのみのコード抽出に今回成功し、かつ、前回に続いて２回目
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (IsDecodeHeadOnly && !flgContainHeader)
                {
                    // ヘッダを検出できなかったため不成立
                    return false;
                }

                // Skipped when the binary block has replaced the list.
                if (IsSkeletonModified == false)
                {
                    if ((DetectedInstance[PROC_BRUSH_WIPE] >= 0) || (DetectedInstance[PROC_BRUSH_TRACE] >= 0))
                    {
                        TrimProcedureWithScore(); // Procedure[]数をBitmapPictClass[]に合わせてカット
                    }
                }

                OverrideCorrect(false); // オーバーライド用にデフォルト値セットをする場合も＞OverrideConvertTable()の前にセットすること
                CorrectBrushScalePower();

                // Keeps the ID carried by the score. MakeScoreHash(false) then recomputes
                // Header.ID from the decoded values and sets ScoreStatus.
                ScoreID = Header.ID;
                this.MakeScoreHash(false);

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception DecodeScore:{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Scanline flood fill of the connected pixels whose byte 4 equals code and that have no
        /// flag, marking them FlagClass and tracking their bounding box. DecodeClass then searches
        /// the box for class pictures, and FinishClassRegion sets byte 4 to 128 on the flagged
        /// pixels in the box.
        /// </summary>
        private unsafe void RegionClassFill(int x, int y, int code)
        {
            try
            {
                int x1, x2, i, j;
                CoreRect region = new CoreRect();

                // Detection counters start from zero for each region.
                for (i = 0; i < NumberOfBase; i++)
                {
                    DetectedPictBase[i] = 0;
                }
                for (i = 0; i < NumberOfBase; i++)
                {
                    DetectedPictClass[i] = 0;
                }
                for (i = 0; i < NumberOfSuffix; i++)
                {
                    DetectedPictSuffix[i] = 0;
                }
                for (i = 0; i < NumberOfAtr; i++)
                {
                    DetectedPictAtr[i] = 0;
                }
                for (i = 0; i < NumberOfProperty; i++)
                {
                    DetectedPictProperty[i] = 0;
                }

                region.InitBound();

                NumberOfClassSeed = 1;
                ClassSeed[0].x = x;
                ClassSeed[0].y = y;

                fixed (byte* pScore = &BitmapScore.Bitmap[0])
                {
                    byte* qy;
                    while (NumberOfClassSeed > 0)
                    {
                        NumberOfClassSeed--;
                        i = ClassSeed[NumberOfClassSeed].x;
                        j = ClassSeed[NumberOfClassSeed].y;
                        byte* qx = pScore + BitmapScore.GetIndex(i, j);

                        // A seed already covered by an earlier span is skipped.
                        if (qx[5] == 0)
                        {
                            qy = qx - BitmapScore.SizeP;
                            x = i - 1;
                            for (; x >= 0; x--)
                            {
                                if ((qy[4] != code) || (qy[5] != 0))
                                {
                                    break;
                                }
                                qy -= BitmapScore.SizeP;
                            }
                            x1 = x + 1;
                            qy = qx + BitmapScore.SizeP;
                            x = i + 1;
                            for (; x < BitmapScore.SizeX; x++)
                            {
                                if ((qy[4] != code) || (qy[5] != 0))
                                {
                                    break;
                                }
                                qy += BitmapScore.SizeP;
                            }
                            x2 = x - 1;

                            qy = pScore + BitmapScore.GetIndex(x1, j);
                            for (x = x1; x <= x2; x++)
                            {
                                qy[5] |= FlagClass;
                                qy += BitmapScore.SizeP;
                            }

                            region.SetBound(x1, j);
                            region.SetBound(x2, j);

                            if (j > 0)
                            {
                                RegionClassFillSearch(x1, x2, j - 1, code);
                            }
                            if (j < BitmapScore.SizeY - 1)
                            {
                                RegionClassFillSearch(x1, x2, j + 1, code);
                            }
                        }
                    }

                    region.FixBound();
                    DecodeClass(region);
                    FinishClassRegion(region);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception RegionClassFill:{0}", ex.Message));
            }
        }

        private unsafe void RegionClassFillSearch(int x1, int x2, int y, int code)
        {
            try
            {
                int x;
                bool inRun = false;

                fixed (byte* pScore = &BitmapScore.Bitmap[0])
                {
                    byte* qx = pScore + BitmapScore.GetIndex(x1, y);
                    for (x = x1; x <= x2; x++)
                    {
                        if (inRun == false)
                        {
                            if ((qx[4] == code) && (qx[5] == 0))
                            {
                                inRun = true;
                                ClassSeed[NumberOfClassSeed].x = x;
                                ClassSeed[NumberOfClassSeed].y = y;
                                NumberOfClassSeed++;
                                if (NumberOfClassSeed >= ClassSeed.Length)
                                {
                                    Array.Resize(ref ClassSeed, NumberOfClassSeed + 1000);
                                }
                            }
                        }
                        else if ((qx[4] != code) || (qx[5] != 0))
                        {
                            inRun = false;
                        }
                        qx += BitmapScore.SizeP;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception RegionClassFillSearch:{0}", ex.Message));
            }
        }

        private unsafe void FinishClassRegion(CoreRect bound)
        {
            try
            {
                int x, y;

                fixed (byte* qScore = &BitmapScore.Bitmap[0])
                {
                    for (y = bound.y1; y < bound.y2; y++)
                    {
                        byte* qx = qScore + BitmapScore.GetIndex(bound.x1, y);
                        for (x = bound.x1; x < bound.x2; x++)
                        {
                            if ((qx[5] & VpProcScore.FlagClass) != 0)
                            {
                                qx[4] = 128; // マジックナンバー（大元の数字）
                            }
                            qx += BitmapScore.SizeP;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception FinishClassRegion:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Looks for pictures framed inside the class region. At each position, the four corners of
        /// a (w + 2) x (h + 2) frame must share FlagClass as their only common bit, and the pixel
        /// just inside each corner must carry no flag, which marks an unfilled island in the filled
        /// box. The island is compared with class, then suffix, then attribute pictures, and the
        /// first match is counted and its inside flagged FlagClass. Returns the number of matches.
        /// </summary>
        private unsafe int SearchClassPict(CoreRect bound)
        {
            try
            {
                int x, y, i, w, h;
                int w1 = BitmapPictClass[0].SizeX;
                int h1 = BitmapPictClass[0].SizeY;

                // Byte offsets to byte 5. a1..a4 are the frame corners (x, y), (x + w + 1, y), (x
                // + w + 1, y + h + 1) and (x, y + h + 1); a5..a8 are the pixels one step
                // diagonally inside each corner.
                int a1 = 5;
                int a2 = ((w1 + 1) * BitmapScore.SizeP) + 5;
                int a3 = ((w1 + 1) * BitmapScore.SizeP) + ((h1 + 1) * BitmapScore.SizeL) + 5;
                int a4 = ((h1 + 1) * BitmapScore.SizeL) + 5;
                int a5 = a1 + BitmapScore.SizeP + BitmapScore.SizeL;
                int a6 = a2 - BitmapScore.SizeP + BitmapScore.SizeL;
                int a7 = a3 - BitmapScore.SizeP - BitmapScore.SizeL;
                int a8 = a4 + BitmapScore.SizeP - BitmapScore.SizeL;

                int detected = 0;
                bool isDetected;
                CoreBitmapLayer picture;

                fixed (byte* qScore = &BitmapScore.Bitmap[0])
                {
                    for (y = bound.y2 - h1 - 1; y >= bound.y1; y--)
                    {
                        byte* qx = qScore + BitmapScore.GetIndex(bound.x1, y);
                        for (x = bound.x1; x < bound.x2 - w1 - 2; x++)
                        {
                            isDetected = false;
                            if (((qx[a1] & qx[a2] & qx[a3] & qx[a4]) == FlagClass) && ((qx[a5] | qx[a6] | qx[a7] | qx[a8]) == 0)) // マジックナンバー（大元の数字）
                            {
                                for (int j = 0; (j < 3) && (isDetected == false); j++)
                                {
                                    int max;
                                    CoreBitmapLayer[] pict;
                                    int[] detectedPict;
                                    switch (j)
                                    {
                                        case 0:
                                            max = NumberOfBase;
                                            pict = BitmapPictClass;
                                            detectedPict = DetectedPictClass;
                                            break;
                                        case 1:
                                            max = NumberOfSuffix;
                                            pict = BitmapPictSuffix;
                                            detectedPict = DetectedPictSuffix;
                                            break;
                                        default:
                                            max = NumberOfAtr;
                                            pict = BitmapPictAtr;
                                            detectedPict = DetectedPictAtr;
                                            break;
                                    }
                                    for (i = 0; i < max; i++)
                                    {
                                        picture = pict[i];
                                        bool isMatch = true;
                                        fixed (byte* qTag = &picture.Bitmap[0])
                                        {
                                            for (h = 0; (h < h1) && isMatch; h++)
                                            {
                                                byte* qy;
                                                byte* qz = qx + ((h + 1) * BitmapScore.SizeL) + BitmapScore.SizeP;
                                                qy = qTag + picture.GetIndex(0, h);
                                                for (w = 0; w < w1; w++)
                                                {
                                                    if ((qz[2] != qy[2]) || (qz[1] != qy[1]) || (qz[0] != qy[0]))
                                                    {
                                                        isMatch = false;
                                                        break;
                                                    }
                                                    qz += BitmapScore.SizeP;
                                                    qy += picture.SizeP;
                                                }
                                            }
                                        }
                                        if (isMatch)
                                        {
                                            isDetected = true;
                                            detectedPict[i]++;
                                            detected++;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Flagging the matched inside makes a frame overlapping it fail the
                            // inner-corner test.
                            if (isDetected)
                            {
                                for (h = 0; h < h1; h++)
                                {
                                    byte* qz = qx + ((h + 1) * BitmapScore.SizeL) + BitmapScore.SizeP;
                                    for (w = 0; w < w1; w++)
                                    {
                                        qz[5] |= FlagClass;
                                        qz += BitmapScore.SizeP;
                                    }
                                }
                            }

                            qx += BitmapScore.SizeP;
                        }
                    }
                }

                return detected;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SearchClassPict:{0}", ex.Message));
                return 0;
            }
        }

        /// <summary>
        /// Decodes one class region, which must be larger than a class picture and contain at least
        /// one. IndexClass is the lowest matched class index, and SuffixClass the lowest matched
        /// suffix index + 1, or 1 when none matched. A full decode picks the SuffixClass-th
        /// procedure with that code, so suffix 2 of a trace selects the second trace. A missing
        /// wipe or trace is added, and other missing classes are skipped. Properties are then read,
        /// and DetectedInstance counts the region.
        /// </summary>
        private bool DecodeClass(CoreRect bound)
        {
            int i;

            try
            {
                if ((bound.Width() > BitmapPictClass[0].SizeX) && (bound.Height() > BitmapPictClass[0].SizeY) && (SearchClassPict(bound) > 0))
                {
                    IndexClass = -1;
                    for (i = 0; i < NumberOfBase; i++)
                    {
                        if (DetectedPictClass[i] > 0)
                        {
                            IndexClass = i;
                            break;
                        }
                    }

                    if (IndexClass < 0)
                    {
                        Console.WriteLine("Score Error: no class pict");
                        return false;
                    }

                    SuffixClass = 1;
                    for (i = 0; i < NumberOfSuffix; i++)
                    {
                        if (DetectedPictSuffix[i] > 0)
                        {
                            SuffixClass = i + 1;
                            break;
                        }
                    }

                    IndexProcedure = -1;
                    // In a head-only decode only the header region's properties are read.
                    if (IsDecodeHeadOnly)
                    {
                        if (IndexClass == 0)
                        {
                            SearchPropertyRegion(bound);
                        }
                        return true;
                    }

                    if (DetectedInstance[IndexClass] < 0)
                    {
                        DetectedInstance[IndexClass] = 0;
                    }

                    int instance = 0;
                    for (int nProcedure = 0; nProcedure < NumberOfProcedure; nProcedure++)
                    {
                        if (Math.Abs(Procedure[nProcedure].ProcedureCode) == IndexClass)
                        {
                            instance++;
                            if (instance == SuffixClass)
                            {
                                IndexProcedure = nProcedure;
                                break;
                            }
                        }
                    }

                    // Class 0 goes on with IndexProcedure -1, so header properties are still read.
                    if ((IndexProcedure < 0) && (IndexClass != 0))
                    {
                        if ((IndexClass == PROC_BRUSH_WIPE) || (IndexClass == PROC_BRUSH_TRACE))
                        {
                            Console.WriteLine(string.Format("現Proc[]には存在しないパートのスコアを追加します)：ProcCode:{0} SuffixClass:{1}", IndexClass, SuffixClass));

                            AddProcedure(IndexClass);
                            IndexProcedure = PointOfProcedure;
                        }
                        else
                        {
                            Console.WriteLine(string.Format("現Proc[]には存在しないパートのスコア(無視します)：ProcCode:{0} SuffixClass:{1}", IndexClass, SuffixClass));
                            return false;
                        }
                    }

                    if (SearchPropertyRegion(bound))
                    {
                        if (DetectedInstance[IndexClass] >= 0)
                        {
                            DetectedInstance[IndexClass]++;
                        }
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception DecodeClass:{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Finds property regions inside a class region. Rows are scanned from the bottom, and a
        /// run of unflagged pixels that starts after a flagged pixel and ends at the next flagged
        /// one is filled from its left end with the code of that pixel. Property fills flag their
        /// pixels, so later rows see them as filled. Returns true when any flagged pixel follows an
        /// unflagged one.
        /// </summary>
        private unsafe bool SearchPropertyRegion(CoreRect bound)
        {
            try
            {
                int x, y, x1;
                bool isInClass;
                bool isFound = false;
                fixed (byte* qScore = &BitmapScore.Bitmap[0])
                {
                    for (y = bound.y2 - 1; y >= bound.y1; y--)
                    {
                        byte* qx = qScore + BitmapScore.GetIndex(bound.x1, y);
                        isInClass = ((qx[5] & VpProcScore.FlagClass) != 0);
                        x1 = -1;
                        byte code = 0;
                        for (x = bound.x1; x < bound.x2; x++)
                        {
                            if (isInClass)
                            {
                                if ((qx[5] & FlagClass) == 0)
                                {
                                    isInClass = false;
                                    x1 = x;
                                    code = qx[4];
                                }
                            }
                            else if ((qx[5] & FlagClass) != 0)
                            {
                                isInClass = true;
                                isFound = true;
                                if (x1 >= 0)
                                {
                                    RegionPropertyFill(x1, y, code);
                                    x1 = -1;
                                }
                            }
                            qx += BitmapScore.SizeP;
                        }
                    }
                }
                return isFound;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SearchPropertyRegion:{0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Same scanline fill as RegionClassFill but marking FlagClass and FlagProperty; it then
        /// decodes the filled region's box as one property.
        /// </summary>
        private unsafe void RegionPropertyFill(int x, int y, int code)
        {
            try
            {
                int x1, x2;
                CoreRect region = new CoreRect();

                region.InitBound();
                NumberOfPropertySeed = 1;
                PropertySeed[0].x = x;
                PropertySeed[0].y = y;

                fixed (byte* pScore = &BitmapScore.Bitmap[0])
                {
                    byte* qz;
                    while (NumberOfPropertySeed > 0)
                    {
                        NumberOfPropertySeed--;
                        int xx = PropertySeed[NumberOfPropertySeed].x;
                        int yy = PropertySeed[NumberOfPropertySeed].y;

                        byte* qx = pScore + BitmapScore.GetIndex(xx, yy);

                        if (qx[5] == 0)
                        {
                            qz = qx - BitmapScore.SizeP;
                            x = xx - 1;

                            for (; x >= 0; x--)
                            {
                                if ((qz[4] != code) || (qz[5] != 0))
                                {
                                    break;
                                }
                                qz -= BitmapScore.SizeP;
                            }

                            x1 = x + 1;
                            qz = qx + BitmapScore.SizeP;
                            x = xx + 1;

                            for (; x < BitmapScore.SizeX; x++)
                            {
                                if ((qz[4] != code) || (qz[5] != 0))
                                {
                                    break;
                                }
                                qz += BitmapScore.SizeP;
                            }

                            x2 = x - 1;
                            qz = pScore + BitmapScore.GetIndex(x1, yy);

                            for (x = x1; x <= x2; x++)
                            {
                                qz[5] |= FlagClass | FlagProperty;
                                qz += BitmapScore.SizeP;
                            }

                            region.SetBound(x1, yy);
                            region.SetBound(x2, yy);

                            if (yy > 0)
                            {
                                RegionPropertyFillSearch(x1, x2, yy - 1, code);
                            }

                            if (yy < BitmapScore.SizeY - 1)
                            {
                                RegionPropertyFillSearch(x1, x2, yy + 1, code);
                            }
                        }
                    }
                    region.FixBound();
                    DecodeProperty(region);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception RegionPropertyFill:{0}", ex.Message));
            }
        }

        private unsafe void RegionPropertyFillSearch(int x1, int x2, int y, int code)
        {
            try
            {
                int x;
                // マジックナンバー（大元の数字）
                bool inRun = false;
                fixed (byte* pScore = &BitmapScore.Bitmap[0])

                {
                    byte* qx = pScore + BitmapScore.GetIndex(x1, y);
                    for (x = x1; x <= x2; x++)
                    {
                        if (inRun == false)
                        {
                            if ((qx[4] == code) && (qx[5] == 0))
                            {
                                inRun = true;
                                PropertySeed[NumberOfPropertySeed].x = x;
                                PropertySeed[NumberOfPropertySeed].y = y;
                                NumberOfPropertySeed++;
                                if (NumberOfPropertySeed >= PropertySeed.Length)
                                {
                                    Array.Resize(ref PropertySeed, NumberOfPropertySeed + 1000);
                                }
                            }
                        }
                        else if ((qx[4] != code) || (qx[5] != 0))
                        {
                            inRun = false;
                        }
                        qx += BitmapScore.SizeP;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception RegionPropertyFillSearch:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Same framed-island search as SearchClassPict, except that the frame corners must share
        /// exactly FlagClass | FlagProperty (96), meaning they lie in a property region. Returns
        /// the 0-based index of the first matching property picture after flagging its inside, or
        /// -1.
        /// </summary>
        private unsafe int SearchPropertyPict(CoreRect bound)
        {
            try
            {
                int x, y;
                int i, w, h;

                int w1 = BitmapPictProperty[0].SizeX;
                int h1 = BitmapPictProperty[0].SizeY;

                int a1 = 5;
                int a2 = ((w1 + 1) * BitmapScore.SizeP) + 5;
                int a3 = ((w1 + 1) * BitmapScore.SizeP) + ((h1 + 1) * BitmapScore.SizeL) + 5;
                int a4 = ((h1 + 1) * BitmapScore.SizeL) + 5;
                int a5 = a1 + BitmapScore.SizeP + BitmapScore.SizeL;
                int a6 = a2 - BitmapScore.SizeP + BitmapScore.SizeL;
                int a7 = a3 - BitmapScore.SizeP - BitmapScore.SizeL;
                int a8 = a4 + BitmapScore.SizeP - BitmapScore.SizeL;
                // マジックナンバー（大元の数字）
                fixed (byte* qScore = &BitmapScore.Bitmap[0])

                {
                    for (y = bound.y2 - h1 - 1; y >= bound.y1; y--)
                    {
                        byte* qx = qScore + BitmapScore.GetIndex(bound.x1, y);
                        for (x = bound.x1; x < bound.x2 - w1 - 2; x++)
                        {
                            if (((qx[a1] & qx[a2] & qx[a3] & qx[a4]) == 96) && ((qx[a5] | qx[a6] | qx[a7] | qx[a8]) == 0))
                            {
                                for (i = 0; i < NumberOfProperty; i++)
                                {
                                    CoreBitmapLayer picture = BitmapPictProperty[i];
                                    bool isMatch = true;
                                    // マジックナンバー（大元の数字）
                                    fixed (byte* qTag = &picture.Bitmap[0])
                                    {

                                        for (h = 0; (h < h1) && isMatch; h++)
                                        {
                                            byte* qy;
                                            byte* qz = qx + ((h + 1) * BitmapScore.SizeL) + BitmapScore.SizeP;
                                            qy = qTag + picture.GetIndex(0, h);
                                            for (w = 0; w < w1; w++)
                                            {
                                                if ((qz[2] != qy[2]) || (qz[1] != qy[1]) || (qz[0] != qy[0]))
                                                {
                                                    isMatch = false;
                                                    break;
                                                }
                                                qz += BitmapScore.SizeP;
                                                qy += picture.SizeP;
                                            }
                                        }
                                    }

                                    if (isMatch)
                                    {
                                        for (h = 0; h < h1; h++)
                                        {
                                            byte* qz = qx + ((h + 1) * BitmapScore.SizeL) + BitmapScore.SizeP;
                                            for (w = 0; w < w1; w++)
                                            {
                                                qz[5] |= FlagClass | FlagProperty;
                                                qz += BitmapScore.SizeP;
                                            }
                                        }

                                        return i;
                                    }
                                }
                            }
                            qx += BitmapScore.SizeP;
                        }
                    }
                }

                return -1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SearchPropertyPict:{0}", ex.Message));
                return -1;
            }
        }

        /// <summary>
        /// Reads one property region. It identifies the region's picture, builds a Set request on
        /// ScoreData for the current procedure, and applies the value read from the box according
        /// to its type. Code 3 (Cmp) goes to the first PROC_COLOR procedure, whichever class region
        /// it appears in.
        /// </summary>
        private void DecodeProperty(CoreRect bound)
        {
            try
            {
                if ((bound.Width() > BitmapPictProperty[0].SizeX) && (bound.Height() > BitmapPictProperty[0].SizeY))
                {
                    CoreRect rect = new CoreRect();
                    int val = 123;

                    int i = SearchPropertyPict(bound);
                    if (i >= 0)
                    {
                        // Picture index i stands for property code i + 1.
                        i++;
                        int j = IndexProcedure;
                        if (i == CodeProp_Cmp)
                        {
                            for (int k = 0; k < NumberOfProcedure; k++)
                            {
                                if (Math.Abs(Procedure[k].ProcedureCode) == PROC_COLOR)
                                {
                                    j = k;
                                    break;
                                }
                            }
                        }

                        VpScoreInterface data = ScoreData;
                        data.Op = OrFunc.Set;
                        if (j < 0)
                        {
                            data.CodeProc = -1;
                        }
                        else
                        {
                            data.CodeProc = Math.Abs(Procedure[j].ProcedureCode);
                        }
                        data.CodeProp = i;
                        data.IndexBaseProc = j;
                        data.IndexBaseProp = OverridePropertyIndex[i];
                        data.Layer = null;
                        data.Bound = null;

                        switch (OverridePropertyType[i])
                        {
                            case OrType.Volume:
                                int divide = OverridePropertyDivide[i];
                                // Wide ranges are drawn on the 0..100 scale, so they are read back
                                // on that scale and OverrideVolumeCore rescales them on Set. For
                                // example, a half-filled P_LineWidth bar reads 50 and is stored as
                                // 500.
                                if (Math.Abs(divide) > ValueResolution)
                                {
                                    divide = ValueResolution * CoreMath.Sign(divide);
                                }
                                if (SearchPropertyVolume(bound, divide, ref val))
                                {
                                    data.Volume = val;
                                    OverrideValue(data);
                                }
                                break;

                            case OrType.Table:
                                if (SearchPropertyTable(bound, data))
                                {
                                    OverrideValue(data);
                                }
                                break;

                            case OrType.Bitmap:
                                // The picture box found inside the property is passed as layer and
                                // bound. After the handler has named the file, the box is saved
                                // there.
                                if (SearchPropertyRect(bound, ref rect))
                                {
                                    data.Layer = BitmapScore;
                                    data.Bound = rect;
                                    OverrideValue(data);

                                    CoreBitmapLayerDT.SaveLayer(ScoreData.PropertyBitmapFilename, data.Layer, data.Bound, 4, 0, true);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception DecodeProperty:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Finds the value box inside a property region, using unflagged pixels next to a pixel
        /// flagged exactly FlagClass | FlagProperty. The column with the most such left neighbours
        /// gives x1 and the one with the most right neighbours gives x2; rows with the most top and
        /// bottom neighbours give y1 and y2, and ties keep the first. The box must be at least 8 x
        /// 8 and pass the edge test below.
        /// </summary>
        private unsafe bool SearchPropertyRect(CoreRect bound, ref CoreRect boundObj)
        {
            try
            {
                const byte flg = VpProcScore.FlagClass | VpProcScore.FlagProperty;

                int x, y, iw, th;
                int maxLeft, maxRight, maxTop, maxBottom;
                int x1, x2, y1, y2;
                int[] countLeft = new int[bound.Width()];
                int[] countRight = new int[bound.Width()];
                int[] countTop = new int[bound.Height()];
                int[] countBottom = new int[bound.Height()];

                boundObj.InitBound();
                maxLeft = maxRight = maxTop = maxBottom = 0;
                x1 = x2 = y1 = y2 = 0;

                for (x = 0; x < bound.Width(); x++)
                {
                    countLeft[x] = countRight[x] = 0;
                }
                for (y = 0; y < bound.Height(); y++)
                {
                    countTop[y] = countBottom[y] = 0;
                }

                fixed (byte* qScore = &BitmapScore.Bitmap[0])
                {
                    byte* qy;
                    for (y = bound.y1; y < bound.y2; y++)
                    {
                        th = y - bound.y1;
                        qy = qScore + BitmapScore.GetIndex(bound.x1, y);
                        for (x = bound.x1; x < bound.x2; x++)
                        {
                            iw = x - bound.x1;
                            if (qy[5] == 0)
                            {
                                if ((qy - BitmapScore.SizeP)[5] == flg)
                                {
                                    countLeft[iw]++;
                                    if (countLeft[iw] > maxLeft)
                                    {
                                        maxLeft = countLeft[iw];
                                        x1 = x;
                                    }
                                }
                                if ((qy + BitmapScore.SizeP)[5] == flg)
                                {
                                    countRight[iw]++;
                                    if (countRight[iw] > maxRight)
                                    {
                                        maxRight = countRight[iw];
                                        x2 = x;
                                    }
                                }
                                if ((qy - BitmapScore.SizeL)[5] == flg)
                                {
                                    countTop[th]++;
                                    if (countTop[th] > maxTop)
                                    {
                                        maxTop = countTop[th];
                                        y1 = y;
                                    }
                                }
                                if ((qy + BitmapScore.SizeL)[5] == flg)
                                {
                                    countBottom[th]++;
                                    if (countBottom[th] > maxBottom)
                                    {
                                        maxBottom = countBottom[th];
                                        y2 = y;
                                    }
                                }
                            }
                            qy += BitmapScore.SizeP;
                        }
                    }

                    boundObj.Set(x1, y1, x2 + 1, y2 + 1);

                    // Valueマークは幅8pix高さ8pix以上（最小限）
                    if ((boundObj.Width() >= 8) && (boundObj.Height() >= 8))
                    {
                        // Counts edge pixels whose outside neighbour is flagged. The test below
                        // needs more than width + height of them, half the perimeter; a 20 x 10
                        // box, for example, needs over 30.
                        iw = 0;
                        qy = qScore + BitmapScore.GetIndex(boundObj.x1, boundObj.y1);
                        for (x = boundObj.x1; x < boundObj.x2; x++)
                        {
                            if ((qy[5] == 0) && ((qy - BitmapScore.SizeL)[5] == flg))
                            {
                                iw++;
                            }
                            qy += BitmapScore.SizeP;
                        }
                        qy = qScore + BitmapScore.GetIndex(boundObj.x1, boundObj.y2 - 1);
                        for (x = boundObj.x1; x < boundObj.x2; x++)
                        {
                            if ((qy[5] == 0) && ((qy + BitmapScore.SizeL)[5] == flg))
                            {
                                iw++;
                            }
                            qy += BitmapScore.SizeP;
                        }
                        qy = qScore + BitmapScore.GetIndex(boundObj.x1, boundObj.y1);
                        for (y = boundObj.y1; y < boundObj.y2; y++)
                        {
                            if ((qy[5] == 0) && ((qy - BitmapScore.SizeP)[5] == flg))// マジックナンバー（大元の数字）
                            {
                                iw++;
                            }
                            qy += BitmapScore.SizeL;
                        }
                        qy = qScore + BitmapScore.GetIndex(boundObj.x2 - 1, boundObj.y1);
                        for (y = boundObj.y1; y < boundObj.y2; y++)
                        {
                            if ((qy[5] == 0) && ((qy + BitmapScore.SizeP)[5] == flg))// マジックナンバー（大元の数字）
                            {
                                iw++;
                            }
                            qy += BitmapScore.SizeL;
                        }

                        // 境界処理による欠損線合計が枠全体の半分以下（最小限）
                        if (iw > 2 * (boundObj.Width() + boundObj.Height()) / 2)
                        {
                            return true;
                        }
                    }
                    Console.WriteLine("value rect NG");
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SearchPropertyRect:{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Reads a bar as the share of non-white pixels in the value box times |divide|. The sign
        /// is negative when divide is negative and the box's right-middle pixel is black. For
        /// example, a 128 x 32 bar with 64 filled columns gives 100 * 2048 / 4096 = 50, matching
        /// what EncodeBar drew.
        /// </summary>
        private unsafe bool SearchPropertyVolume(CoreRect bound, int divide, ref int val)
        {
            try
            {
                int x, y, value, s1, s2;
                CoreRect rect = new CoreRect();

                if (SearchPropertyRect(bound, ref rect))
                {
                    value = 1;
                    s1 = 0;
                    s2 = rect.Width() * rect.Height();

                    if (s2 > 0)
                    {
                        fixed (byte* qScore = &BitmapScore.Bitmap[0])
                        {
                            if (divide < 0)
                            {
                                byte* qx = qScore + BitmapScore.GetIndex(rect.x2 - 1, rect.CenterY());
                                if ((qx[2] == 0) && (qx[1] == 0) && (qx[0] == 0))
                                {
                                    value = -1;
                                }
                            }

                            byte* qy;
                            for (y = rect.y1; y < rect.y2; y++)
                            {
                                qy = qScore + BitmapScore.GetIndex(rect.x1, y);
                                for (x = rect.x1; x < rect.x2; x++)
                                {
                                    if (qy[2] + qy[1] + qy[0] < (255 * 3)) // マジックナンバー（大元の数字） ＞Layerのカラー
                                    {
                                        s1++;
                                    }
                                    qy += BitmapScore.SizeP;
                                }
                            }
                        }
                        val = (value * Math.Abs(divide) * s1) / s2;
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SearchPropertyVolume:{0}", ex.Message));
                return false;
            }
        }

        private bool SearchPropertyTable(CoreRect bound, VpScoreInterface data)
        {
            try
            {
                int[] crs = new int[PROC_MAX];
                int px, py;
                CoreRect rect = new CoreRect();

                if (SearchPropertyRect(bound, ref rect))
                {
                    px = rect.Width();
                    py = rect.Height();
                    // Boxes smaller than 4 x 4 are rejected.
                    if ((px >= 4) && (py >= 4))
                    {
                        DecodePropertyTable(data, this.BitmapScore, rect);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception SearchPropertyTable:{0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Reads a column chart back into data.Table.Tbl. Each column is walked from y1 to its
        /// first white pixel, and that height, scaled to 0..255, is stored at the column's table
        /// index; later columns that map to the same index overwrite it. Indexes that no column
        /// reached take the last value to their left and are then smoothed by eight
        /// neighbour-averaging passes.
        /// </summary>
        public unsafe void DecodePropertyTable(VpScoreInterface data, CoreBitmapLayer layer = null, CoreRect bound = null)
        {
            try
            {
                int i, j, xx, yy, tw, th;
                int[] xyRead = new int[PROC_MAX];

                // Layer and bound fall back to data.Layer and data.Bound, then to the whole layer;
                // with no layer nothing is read.
                if (layer == null)
                {
                    if (data.Layer != null)
                    {
                        layer = data.Layer;
                    }
                    else { return; }
                }

                if (bound == null)
                {
                    if (data.Bound != null)
                    {
                        bound = data.Bound;
                    }
                    else
                    {
                        bound = new CoreRect(0, 0, layer.SizeX, layer.SizeY);
                    }
                }

                tw = bound.Width();
                th = bound.Height();

                if ((tw <= 0) || (th <= 0)) { return; }

                // テーブル分割値の取得
                for (i = 0; i < PROC_MAX; i++)
                {
                    xyRead[i] = -1;
                }
                int xyLast = -1;

                fixed (byte* qSrc = &layer.Bitmap[0])
                {
                    for (i = bound.x1; i < bound.x2; i++)
                    {
                        for (j = bound.y1; j < bound.y2; j++)
                        {
                            byte* qx = qSrc + layer.GetIndex(i, j);
                            // A column without white ends with j at y2, giving the full height,
                            // capped at 255.
                            if (qx[2] + qx[1] + qx[0] >= (255 * 3)) // マジックナンバー（大元の数字）
                            {
                                break;
                            }
                        }
                        xx = Math.Min((PROC_MAX * (i - bound.x1) / tw), 255);
                        yy = Math.Min((PROC_MAX * (j - bound.y1) / th), 255);
                        xyRead[xx] = yy;
                        if (xyLast < 0)
                        {
                            xyLast = yy;
                        }
                    }
                }

                // 読み取り失敗値の補間を行い、値を格納
                for (i = 0; i < PROC_MAX; i++)
                {
                    if (xyRead[i] >= 0)
                    {
                        data.Table.Tbl[i] = (byte)xyRead[i];
                        xyLast = xyRead[i];
                    }
                    else
                    {
                        data.Table.Tbl[i] = (byte)xyLast;
                    }
                }

                // Each pass averages entries 254 down to 1 that had no reading, using neighbours
                // that may already have been updated in the same pass.
                for (i = 0; i < 8; i++) // マジックナンバー（大元の数字）
                {
                    for (j = 254; j > 0; j--)
                    {
                        if (xyRead[j] < 0)
                        {
                            data.Table.Tbl[j] = (byte)((data.Table.Tbl[j - 1] + data.Table.Tbl[j + 1]) / 2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("exception DecodePropertyTable:{0}", ex.Message));
            }
        }

        /// <summary>
        /// Draws the score into BitmapScore in three passes over the flow entries: count properties
        /// per attribute, lay out class boxes and allocate the bitmap, then draw. NumberOfFlow,
        /// OverrideClassPict and OverrideProcedureIndex must be filled beforehand, and mask, when
        /// given, is indexed by class code. With isIncludeBinary the binary block is rebuilt first
        /// and saved as Binary_OR.png.
        /// </summary>
        public void EncodeScore(bool isFull, bool isIncludeBinary, bool[] mask = null)
        {
            int[,] numberOfProp = new int[NumberOfFlow, NumberOfAtr];
            CoreRect[] rectClass = new CoreRect[NumberOfFlow];
            CoreBitmapLayer layerProp = new CoreBitmapLayer(10);

            // ヘッダブロックの作成
            if (isIncludeBinary)
            {
                SaveProcedureWithBinaryBlock();
                CoreBitmapLayerDT.SaveLayer(GetSlotFilename("Binary_OR.png"), ScoreWriter.Layer, null, 0, 0, true);
            }

            EncodeScoreGetItems(isFull, numberOfProp, layerProp, mask);
            EncodeScoreLayoutItems(isFull, numberOfProp, rectClass, layerProp, mask);
            EncodeScoreDrawItems(isFull, numberOfProp, rectClass, layerProp, mask);
        }

        /// <summary>
        /// Counts, per flow entry and attribute group (0 Bitmap, 1 Volume, 2 Table), how many
        /// properties GetScoreProperty would show, in measure-only mode. With a mask, the header
        /// class (code 0) is left out.
        /// </summary>
        private void EncodeScoreGetItems(bool isFull, int[,] numProp, CoreBitmapLayer layerProp, bool[] mask = null)
        {
            int i, posX, posY, sizeX, sizeY, sizeXMax, sizeYMax;
            bool isAlways = true;
            for (int iFlow = 0; iFlow < NumberOfFlow; iFlow++)
            {
                int codeProc = OverrideClassPict[iFlow];
                if (((mask == null) || ((mask[codeProc] == true) && (codeProc != 0))))
                {
                    sizeXMax = sizeYMax = posX = posY = 0;

                    for (int j = 0; j < NumberOfAtr; j++)
                    {
                        OrType propertyType;
                        switch (j)
                        {
                            case 0:
                                propertyType = OrType.Bitmap;
                                break;
                            case 1:
                                propertyType = OrType.Volume;
                                break;
                            case 2:
                                propertyType = OrType.Table;
                                break;
                            default:
                                propertyType = OrType.Invaild;
                                break;
                        }
                        for (i = 0; i < OverridePropertyPict[codeProc].Length; i++)
                        {
                            if (GetScoreProperty(isAlways, iFlow, i, isFull, propertyType, layerProp, posX, posY, out sizeX, out sizeY))
                            {
                                numProp[iFlow, j]++;
                                sizeXMax = Math.Max(sizeXMax, sizeX);
                                sizeYMax = Math.Max(sizeYMax, sizeY);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lays out the classes top to bottom and records each class box in rectClass. Volume and
        /// table properties can share a row in pairs: a property that fits within ScoreSizeX, is
        /// not the last of its group and is first on its row moves x right by its width - 15
        /// instead of starting a row. Each class adds its picture height + 15. BitmapScore is then
        /// allocated at the widest width (at least ScoreSizeX) by the total height + 5 and painted
        /// white.
        /// </summary>
        private void EncodeScoreLayoutItems(bool isFull, int[,] numProp, CoreRect[] rectClass, CoreBitmapLayer layerProp, bool[] mask = null)
        {
            bool isAlways = true;
            bool flgExist;
            int i; // マジックナンバー（大元の数字）
            int sizeX, sizeY, sizeYTotal, sum, posLine, posX, posY, sizeXBase, posXBase, posYBase;

            sum = posLine = posX = posY = sizeX = sizeY = sizeYTotal = posXBase = posYBase = 0;
            sizeXBase = ScoreSizeX;
            for (int iFlow = 0; iFlow < this.NumberOfFlow; iFlow++)
            {
                int codeProc = OverrideClassPict[iFlow];
                flgExist = false;
                rectClass[iFlow] = new CoreRect(0, 0, 0, 0);
                if ((mask == null) || ((mask[codeProc] == true)))
                {
                    // With a mask, the header class gets a box without properties.
                    if ((mask != null) && (codeProc == 0))
                    {
                        flgExist = true;
                    }
                    else
                    {
                        for (int j = 0; j < NumberOfAtr; j++)
                        {
                            OrType propertyType;
                            switch (j)
                            {
                                case 0:
                                    propertyType = OrType.Bitmap;
                                    break;
                                case 1:
                                    propertyType = OrType.Volume;
                                    break;
                                case 2:
                                    propertyType = OrType.Table;
                                    break;
                                default:
                                    propertyType = OrType.Invaild;
                                    break;
                            }

                            int propertyNum = 0;
                            int stress = 0;
                            for (i = 0; i < OverridePropertyPict[codeProc].Length; i++)
                            {
                                if (GetScoreProperty(isAlways, iFlow, i, isFull, propertyType, layerProp, posX, posY, out sizeX, out sizeY))
                                {
                                    flgExist = true;
                                    propertyNum++;
                                    sizeXBase = Math.Max(sizeXBase, sizeX);
                                    // Example: two volumes 223 pixels wide start at x 0. The first
                                    // fits and moves x to 208; the second does not fit (431 > 400)
                                    // and closes the row, so the pair costs one row height.
                                    if (((propertyType == OrType.Volume) || (propertyType == OrType.Table)) && ((posX - posXBase + sizeX) <= ScoreSizeX) && (propertyNum < numProp[iFlow, j]) && (stress < 1))
                                    {
                                        posX += sizeX - 15;
                                        stress++;
                                        continue;
                                    }
                                    else
                                    {
                                        posLine += sizeY;
                                        posX = posXBase;
                                        stress = 0;
                                    }
                                }
                            }
                        }
                    }

                    if (flgExist)
                    {
                        posLine += BitmapPictClass[codeProc].SizeY + 15; // マジックナンバー（大元の数字）
                        rectClass[iFlow].Set(posXBase, posYBase, posXBase + sizeXBase, posLine);
                        posYBase = posLine;
                    }
                }
            }

            sum += sizeXBase;
            sizeYTotal = Math.Max(sizeYTotal, posLine);
            sizeYTotal += 5; // マジックナンバー（大元の数字）
            BitmapScore.Setup(sum, sizeYTotal, 4, false); // マジックナンバー（大元の数字）
            BitmapScore.Set(255, 0, null); // マジックナンバー（大元の数字）
            BitmapScore.Set(255, 1, null); // マジックナンバー（大元の数字）
            BitmapScore.Set(255, 2, null); // マジックナンバー（大元の数字）
            BitmapScore.Set(255, 3, null); // マジックナンバー（大元の数字）
        }

        /// <summary>
        /// Repeats the layout walk with drawing switched on. A layout row measured from the top
        /// becomes y = SizeY - 1 - top, and each drawn row moves y down by its height.
        /// detectedClassInstance numbers repeated classes so EncodeAddClass draws the matching
        /// suffix picture.
        /// </summary>
        private void EncodeScoreDrawItems(bool isFull, int[,] numProp, CoreRect[] rectClass, CoreBitmapLayer layerProp, bool[] mask = null)
        {
            bool isAlways = false;
            bool flgExist;
            int i, x, y, sizeXAdd, sizeYAdd, stress; // マジックナンバー（大元の数字）

            int[] detectedClassInstance = new int[NumberOfBase];

            for (int iFlow = 0; iFlow < NumberOfFlow; iFlow++)
            {
                int codeProc = OverrideClassPict[iFlow];
                flgExist = false;
                if ((rectClass[iFlow].Width() > 0) && (rectClass[iFlow].Height() > 0))
                {
                    // Counted only for classes that got a box in the layout.
                    detectedClassInstance[codeProc]++;
                    x = rectClass[iFlow].x1;
                    y = this.BitmapScore.SizeY - 1 - rectClass[iFlow].y1;
                    EncodeAddClass(codeProc, rectClass[iFlow].Width(), rectClass[iFlow].Height(), detectedClassInstance[codeProc], x, y);
                    y -= BitmapPictClass[codeProc].SizeY + 10; // マジックナンバー（大元の数字）

                    if ((mask == null) || ((mask[codeProc] == true)))
                    {
                        if ((mask != null) && (codeProc == 0))
                        {
                            flgExist = true;
                        }
                        else
                        {
                            for (int j = 0; j < NumberOfAtr; j++)
                            {
                                OrType propertyType;
                                switch (j)
                                {
                                    case 0:
                                        propertyType = OrType.Bitmap;
                                        break;
                                    case 1:
                                        propertyType = OrType.Volume;
                                        break;
                                    case 2:
                                        propertyType = OrType.Table;
                                        break;
                                    default:
                                        propertyType = OrType.Invaild;
                                        break;
                                }

                                int numberOfDisplayProperty = 0;
                                sizeYAdd = 0;

                                stress = 0;

                                for (i = 0; i < OverridePropertyPict[codeProc].Length; i++)
                                {
                                    if (GetScoreProperty(isAlways, iFlow, i, isFull, propertyType, layerProp, x, y, out sizeXAdd, out sizeYAdd))
                                    {
                                        flgExist = true;
                                        numberOfDisplayProperty++;
                                        if (((propertyType == OrType.Volume) || (propertyType == OrType.Table)) && ((x - rectClass[iFlow].x1 + sizeXAdd) <= ScoreSizeX) && (numberOfDisplayProperty < numProp[iFlow, j]) && (stress < 1))
                                        {
                                            x += sizeXAdd - 15;
                                            stress++;
                                            continue;
                                        }
                                        else
                                        {
                                            y -= sizeYAdd;
                                            x = rectClass[iFlow].x1;
                                            stress = 0;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (flgExist)
                    {
                        y -= 5; // マジックナンバー（大元の数字）
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether one property of a flow entry is shown, and draws it. A first Get through
        /// OverrideValue fills data.IsModified, and the property is shown when it is modified or
        /// isFull is set and its type is the requested group. Bitmaps are loaded from the file name
        /// set by the handler, while volumes and tables are drawn by a second Get with a fresh
        /// layer. Returns the footprint size, or zero sizes and false.
        /// </summary>
        private bool GetScoreProperty(bool isCalcSize, int nProc, int nProp, bool isFull, OrType type, CoreBitmapLayer layerProp, int posX, int posY, out int sizeX, out int sizeY)
        {
            // ScoreData is one shared object that each call overwrites, as do the calls made by
            // DecodeProperty.
            VpScoreInterface data = ScoreData;

            int codeClass = OverrideClassPict[nProc];
            int codeProp = OverridePropertyPict[codeClass][nProp];
            data.Op = OrFunc.Get;
            data.Layer = null;
            data.Bound = null;
            data.CodeProc = OverrideClassPict[nProc];
            data.CodeProp = OverridePropertyPict[data.CodeProc][nProp];
            data.IndexBaseProc = OverrideProcedureIndex[nProc];
            data.IndexBaseProp = OverridePropertyIndex[data.CodeProp];
            data.Layer = null;
            data.Bound = null;

            OverrideValue(data);
            if ((data.IsModified || isFull) && (OverridePropertyType[codeProp] == type))
            {
                switch (OverridePropertyType[codeProp])
                {
                    case OrType.Bitmap:
                        string path = ScoreData.PropertyBitmapFilename;
                        if (File.Exists(path))
                        {
                            CoreBitmapLayerDT.Load(path, layerProp, null, 4, 0, null, true, false);
                        }
                        break;

                    case OrType.Volume:
                        // Byte 3 is set to 255, and the second Get then draws the value.
                        layerProp.Setup(ScoreVolumeSizeX, ScoreVolumeSizeY, 4, false); // マジックナンバー（大元の数字）
                        layerProp.Set(255, 3, null); // マジックナンバー（大元の数字）
                        data.Layer = layerProp;
                        OverrideValue(data);
                        break;

                    case OrType.Table:
                        layerProp.Setup(ScoreTableSizeX, ScoreTableSizeY, 4, false); // マジックナンバー（大元の数字）
                        layerProp.Set(255, 3, null); // マジックナンバー（大元の数字）
                        data.Layer = layerProp;
                        OverrideValue(data);
                        break;
                }

                EncodeAddProperty(isCalcSize, codeProp, layerProp, posX, posY, out sizeX, out sizeY);
                return true;
            }
            sizeX = sizeY = 0;
            return false;
        }
    }
}
