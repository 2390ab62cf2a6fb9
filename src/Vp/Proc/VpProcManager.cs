/*
 * Holds a fixed-capacity table of procedure entries along with lookup tables of type codes and
 * names that the constructor fills. SetPoint moves a cursor over the used part of the table, and
 * Get copies the entry under that cursor into an object the caller supplies. Copy takes over
 * another manager's entry count and contents and resets the cursor. The nested types hold header
 * defaults and, for each procedure, integer parameters and tables with one value per request
 * level.
 */
using System;

namespace BRANENO.Vp.Proc
{
	public class VpProcManager
	{
		/// <summary>
		/// Capacity of Procedure; it is also the last dimension of TableExpand and the default of
		/// SignatureWight.
		/// </summary>
		public const int PROC_MAX = 256;  //. Max entry of procedure
		public const int PROC_MAX_NAME = 32;  //. Max size of name
		public const int PROC_MAX_PARAM = 32;  //. Max number of parameter
		public const int PROC_MAX_COLOR = 32;  //. Max number of color
		public const int PROC_MAX_BRUSH = 32;  //. Max number of brush
		public const int PROC_MAX_MATERIAL = 32;  //. Max number of material
		public const int PROC_MAX_DETAIL = 32;  //. Max number of detail
		public const int PROC_MAX_CATEGORY = 8;  //. Max number of category
		/// <summary>
		/// Count of procedure type codes; PROC_INVALID through PROC_DETAIL run from 0 to 15 and
		/// index CodeProc and NameProc.
		/// </summary>
		public const int PROC_NUM = 16;  //. number of procedure type
		public const int PROC_INVALID = 0;
		public const int PROC_AWARE = 1;
		public const int PROC_COLOR = 2;
		public const int PROC_FORM = 3;
		public const int PROC_GROUND = 4;
		public const int PROC_LOW = 5;
		public const int PROC_REGION = 6;
		public const int PROC_PLANE = 7;
		public const int PROC_LINE = 8;
		public const int PROC_RENDER = 9;
		public const int PROC_BLOT = 10;
		public const int PROC_FILTER = 11;
		public const int PROC_BRUSH = 12;
		public const int PROC_BRUSH_WIPE = 13;
		public const int PROC_BRUSH_TRACE = 14;
		public const int PROC_DETAIL = 15;
		/// <summary>
		/// Size of the request dimension in ParamInt, ParamTable and TableExpand; REQUEST_SUBTLE,
		/// REQUEST_NORMAL and REQUEST_INTENSE take the values 0 to 2 inside it.
		/// </summary>
		public const int REQUEST_RANGE = 3;  //. number of request
		public const int REQUEST_SUBTLE = 0;
		public const int REQUEST_NORMAL = 1;
		public const int REQUEST_INTENSE = 2;
		/// <summary>
		/// A second numbering from 0 to 5 whose values overlap the three levels above; values 3 to
		/// 5 would fall outside the request dimension if used as an index there.
		/// </summary>
		public const int REQUEST_INVALID = 0;
		public const int REQUEST_MATERIAL = 1;
		public const int REQUEST_AWARENESS = 2;
		public const int REQUEST_FORM = 3;
		public const int REQUEST_COLOR = 4;
		public const int REQUEST_TOUCH = 5;
		/// <summary>
		/// Count of valid entries in Procedure; SetPoint clamps against it and Copy transfers only
		/// this many.
		/// </summary>
		public int NumberOfProcedure;  //. number of procedure
		/// <summary>
		/// Cursor into Procedure that Get reads; SetPoint keeps it inside 0 to NumberOfProcedure -
		/// 1, and Copy resets it to 0.
		/// </summary>
		public int PointOfProcedure;  //. index of procedure
		public VpProcHeaderSt Header;
		public int[] CodeProc;
		public string[] NameProc;
		public string[] NameColor;
		public string[] NameBrush;
		public string[] NameMaterial;
		public string[] NameDetail;
		public VpProcSt[] Procedure;
		/// <summary>
		/// Allocates every table at its maximum size and fills all PROC_MAX procedure slots with
		/// empty entries, so no slot in that range is null.
		/// </summary>
		public VpProcManager ()
		{
			NumberOfProcedure = 0;
			PointOfProcedure = 0;
			Header = new VpProcHeaderSt ();
			CodeProc = new int[PROC_NUM];
			NameProc = new string[PROC_NUM];
			NameColor = new string[PROC_MAX_COLOR];
			NameBrush = new string[PROC_MAX_BRUSH];
			NameMaterial = new string[PROC_MAX_MATERIAL];
			NameDetail = new string[PROC_MAX_DETAIL];
			Procedure = new VpProcSt[PROC_MAX];
			for (int i = 0; i < PROC_MAX; i++) {
				Procedure [i] = new VpProcSt ();
			}
			// Each slot holds the code of the same value, so CodeProc[i] equals i for all sixteen
			// types.
			CodeProc [0] = PROC_INVALID;
			CodeProc [1] = PROC_AWARE;
			CodeProc [2] = PROC_COLOR;
			CodeProc [3] = PROC_FORM;
			CodeProc [4] = PROC_GROUND;
			CodeProc [5] = PROC_LOW;
			CodeProc [6] = PROC_REGION;
			CodeProc [7] = PROC_PLANE;
			CodeProc [8] = PROC_LINE;
			CodeProc [9] = PROC_RENDER;
			CodeProc [10] = PROC_BLOT;
			CodeProc [11] = PROC_FILTER;
			CodeProc [12] = PROC_BRUSH;
			CodeProc [13] = PROC_BRUSH_WIPE;
			CodeProc [14] = PROC_BRUSH_TRACE;
			CodeProc [15] = PROC_DETAIL;
			// Indexed by the same type codes; for example, NameProc[PROC_BLOT] is "Blot".
			NameProc [0] = "invalid";
			NameProc [1] = "Aware";
			NameProc [2] = "Color";
			NameProc [3] = "Form";
			NameProc [4] = "Ground";
			NameProc [5] = "Low";
			NameProc [6] = "Region";
			NameProc [7] = "Plane";
			NameProc [8] = "Line";
			NameProc [9] = "Render";
			NameProc [10] = "Blot";
			NameProc [11] = "Filter";
			NameProc [12] = "Brush";
			NameProc [13] = "Wipe";
			NameProc [14] = "Trace";
			NameProc [15] = "Detail";
			// Only 16 of the 32 color slots get a name; the rest stay null.
			NameColor [0] = "Rabica";
			NameColor [1] = "Purts";
			NameColor [2] = "Quapeo";
			NameColor [3] = "Plince";
			NameColor [4] = "Saplet";
			NameColor [5] = "Patomis";
			NameColor [6] = "Ponit";
			NameColor [7] = "Liks";
			NameColor [8] = "Estpa";
			NameColor [9] = "Illena";
			NameColor [10] = "Ira";
			NameColor [11] = "Gotchi";
			NameColor [12] = "Edleen";
			NameColor [13] = "Vufea";
			NameColor [14] = "Parmi";
			NameColor [15] = "Farica";
			// Only 8 of the 32 brush slots get a name, each also used as a color name; the rest
			// stay null.
			NameBrush [0] = "Edleen";
			NameBrush [1] = "Gotchi";
			NameBrush [2] = "Patomis";
			NameBrush [3] = "Plince";
			NameBrush [4] = "Ponit";
			NameBrush [5] = "Purts";
			NameBrush [6] = "Saplet";
			NameBrush [7] = "Vufea";
			// Slot 0 holds an empty string and slots 1 to 19 hold names; slots 20 to 31 stay null.
			NameMaterial [0] = "";
			NameMaterial [1] = "PaperMedium";
			NameMaterial [2] = "PaperRough";
			NameMaterial [3] = "Washi";
			NameMaterial [4] = "PaperPastel";
			NameMaterial [5] = "CanvasFine";
			NameMaterial [6] = "CanvasMedium";
			NameMaterial [7] = "CanvasLoose";
			NameMaterial [8] = "CanvasCrossed";
			NameMaterial [9] = "CanvasHemp";
			NameMaterial [10] = "StuccoSmooth";
			NameMaterial [11] = "StuccoRough";
			NameMaterial [12] = "SandFine";
			NameMaterial [13] = "SandRough";
			NameMaterial [14] = "Plaster";
			NameMaterial [15] = "CorkNatural";
			NameMaterial [16] = "CorkMarble";
			NameMaterial [17] = "WoodSmooth";
			NameMaterial [18] = "WoodRough";
			NameMaterial [19] = "Stone";
			// Slots 0 to 16 are named; slots 17 to 31 stay null.
			NameDetail [0] = "nop";
			NameDetail [1] = "x0";
			NameDetail [2] = "x1";
			NameDetail [3] = "x2";
			NameDetail [4] = "y0";
			NameDetail [5] = "y1";
			NameDetail [6] = "y2";
			NameDetail [7] = "xy1";
			NameDetail [8] = "xy2";
			NameDetail [9] = "yx1";
			NameDetail [10] = "yx2";
			NameDetail [11] = "dot1";
			NameDetail [12] = "dot2";
			NameDetail [13] = "quad1";
			NameDetail [14] = "quad2";
			NameDetail [15] = "diamond1";
			NameDetail [16] = "diamond2";
		}
		//. procedure of "SetPoint"
		public void SetPoint (int point)
		{
			// Clamps the index before storing it; with 10 procedures, a request for 300 becomes 9
			// and a request for -5 becomes 0.
			point = BRANENO.Lib.MathEx.CoreMath.MinMax (point, 0, NumberOfProcedure - 1);
			PointOfProcedure = point;
		}
		//. procedure of "Get"
		public void Get (VpProcSt param)
		{
			// Copies the entry field by field into the caller's object, so later changes to that
			// object leave the stored entry untouched.
			param.Copy (Procedure [PointOfProcedure]);
		}
		//. procedure of "Copy"
		public void Copy (VpProcManager other)
		{
			// The cursor goes back to the first entry because the old position may lie beyond the
			// copied count.
			NumberOfProcedure = other.NumberOfProcedure;
			PointOfProcedure = 0;
			// Grows Procedure only when the source holds more entries than the current length; the
			// array never shrinks here.
			if (NumberOfProcedure > Procedure.Length) {
				Array.Resize (ref Procedure, NumberOfProcedure);
			}
			for (int i = 0; i < NumberOfProcedure; i++) {
				// Copies into this manager's own entry objects rather than sharing the source's
				// references.
				Procedure [i].Copy (other.Procedure [i]);
			}
		}
		/// <summary>
		/// Descriptive strings and signature placement settings; every string starts empty rather
		/// than null, and the numeric fields start at the defaults set below.
		/// </summary>
		public class VpProcHeaderSt
		{
			public int Version;
			public string ID;
			public string Title;
			public string Description;
			public string Author;
			public string Copyright;
			public string Url;
			public string Password;
			public string BaseAgent;
			public string CodeSign;
			public int SignatureScale;
			public int SignatureTypeAnchor;
			public int SignaturePosX;
			public int SignaturePosY;
			public int SignatureRotation;
			public int SignatureWight;
			public VpProcHeaderSt ()
			{
				Version = 100;
				ID = "";
				Title = "";
				Description = "";
				Author = "";
				Copyright = "";
				Url = "";
				Password = "";
				BaseAgent = "";
				CodeSign = "";
				SignatureScale = 1000;
				SignatureTypeAnchor = 0;
				SignaturePosX = 100;
				SignaturePosY = 100;
				SignatureRotation = 0;
				SignatureWight = VpProcManager.PROC_MAX;
			}
		}
		/// <summary>
		/// One procedure entry with up to PROC_MAX_PARAM integer parameters and PROC_MAX_PARAM
		/// tables, each holding one value per request level; NumberOfTable limits how many
		/// TableExpand rows Copy transfers.
		/// </summary>
		public class VpProcSt
		{
			public int ProcedureCode;
			public string NameProc;
			public int NumberOfInt;
			public int NumberOfTable;
			public string[] NameInt;
			public int[,] ParamInt;
			public int[] CategoryInt;
			public string[] NameTable;
			public int[,,] ParamTable;
			public int[] CategoryTable;
			public byte[,,] TableExpand;
			public VpProcSt ()
			{
				NameProc = "";
				NameInt = new string[PROC_MAX_PARAM];
				ParamInt = new int[PROC_MAX_PARAM, REQUEST_RANGE];
				CategoryInt = new int[PROC_MAX_PARAM];
				for (int i = 0; i < PROC_MAX_PARAM; i++) {
					NameInt [i] = "";
				}
				NameTable = new string[PROC_MAX_PARAM];
				// Each table parameter holds four integers per request level.
				ParamTable = new int[PROC_MAX_PARAM, REQUEST_RANGE, 4];
				CategoryTable = new int[PROC_MAX_PARAM];
				for (int i = 0; i < PROC_MAX_PARAM; i++) {
					NameTable [i] = "";
				}
				// PROC_MAX bytes per table and request level, so 32 x 3 x 256 = 24576 bytes per
				// entry.
				TableExpand = new byte[PROC_MAX_PARAM, REQUEST_RANGE, PROC_MAX];
			}
			/// <summary>
			/// Names, integer parameters and table parameters are copied for all PROC_MAX_PARAM
			/// slots whatever the counts, but TableExpand is copied only for the first
			/// NumberOfTable rows. Later rows keep what this object held before, and a
			/// NumberOfTable above PROC_MAX_PARAM would index past the array.
			/// </summary>
			public void Copy (VpProcSt src)
			{
				ProcedureCode = src.ProcedureCode;
				// String.Copy throws on null, so every name slot in the source must hold a string;
				// the constructor's empty strings keep this true for fresh entries.
				NameProc = String.Copy (src.NameProc);
				NumberOfInt = src.NumberOfInt;
				for (int i = 0; i < PROC_MAX_PARAM; i++) {
					NameInt [i] = String.Copy (src.NameInt [i]);
					for (int j = 0; j < REQUEST_RANGE; j++) {
						ParamInt [i, j] = src.ParamInt [i, j];
					}
					CategoryInt [i] = src.CategoryInt [i];
				}
				NumberOfTable = src.NumberOfTable;
				for (int i = 0; i < PROC_MAX_PARAM; i++) {
					NameTable [i] = String.Copy (src.NameTable [i]);
					for (int j = 0; j < REQUEST_RANGE; j++) {
						for (int k = 0; k < 4; k++) {
							ParamTable [i, j, k] = src.ParamTable [i, j, k];
						}
					}
					CategoryTable [i] = src.CategoryTable [i];
				}
				for (int i = 0; i < NumberOfTable; i++) {
					for (int j = 0; j < REQUEST_RANGE; j++) {
						for (int k = 0; k < PROC_MAX; k++) {
							TableExpand [i, j, k] = src.TableExpand [i, j, k];
						}
					}
				}
			}
		}
	}
}
