/*
 * Settings for VpMaterial. Copy takes a member-wise snapshot, which VpMaterial.Setup keeps, with
 * its own table objects.
 */
namespace BRANENO.Vp.Material
{
	public class VpMaterialParam
	{
		public Vp.Base.VpCommonParam Common;
		public string Name;
		/// <summary>
		/// The low three bits select PreProcess's fill: 1 gives flat colour and 2 the material
		/// tile.
		/// </summary>
		public int Function = 0;
		/// <summary>
		/// Blend weight between the base fill and channels 3..5; at 256 or more with no TblCopy,
		/// the fill is skipped.
		/// </summary>
		public int Wight = 0;
		public int R;
		public int G;
		public int B;
		public int NoisePowH = 0;
		public int NoisePowS = 0;
		public int NoisePowL = 0;
		public int NoiseDimH;
		public int NoiseDimS;
		public int NoiseDimL;
		public int Scale;
		public int Hue = 0;
		public int VecBL = 0;
		public int VecDL;
		public int VecBS = 0;
		public int VecDS = 0;
		public int CurveP;
		public int CurveM;
		/// <summary>
		/// The sign chooses whether background-code pixels (positive) or all others (negative) are
		/// weakened in PostProcess.
		/// </summary>
		public int EscWight = 0;
		public int CodeRotation = 0;
		public int CodeMoveX = 0;
		public int CodeMoveY = 0;
		public Lib.Table.CoreTable TblCopy;
		public Lib.Table.CoreTable TblWight;
		public Lib.Table.CoreTable TblNoise;

		public void Copy(VpMaterialParam other)
		{
			Common = other.Common;
			Name = other.Name;
			Function = other.Function;
			Wight = other.Wight;
			R = other.R;
			G = other.G;
			B = other.B;
			NoisePowH = other.NoisePowH;
			NoisePowS = other.NoisePowS;
			NoisePowL = other.NoisePowL;
			NoiseDimH = other.NoiseDimH;
			NoiseDimS = other.NoiseDimS;
			NoiseDimL = other.NoiseDimL;
			Scale = other.Scale;
			Hue = other.Hue;
			VecBL = other.VecBL;
			VecDL = other.VecDL;
			VecBS = other.VecBS;
			VecDS = other.VecDS;
			CurveP = other.CurveP;
			CurveM = other.CurveM;
			EscWight = other.EscWight;
			CodeRotation = other.CodeRotation;
			CodeMoveX = other.CodeMoveX;
			CodeMoveY = other.CodeMoveY;
			// New CoreTable instances filled by Copy, so replacing the source's table objects
			// later leaves these untouched; Common is shared by reference.
			TblCopy = new Lib.Table.CoreTable();
			TblCopy.Copy(other.TblCopy);
			TblWight = new Lib.Table.CoreTable();
			TblWight.Copy(other.TblWight);
			TblNoise = new Lib.Table.CoreTable();
			TblNoise.Copy(other.TblNoise);
		}
	}
}
