/*
 * Value struct holding four byte fields, a pixel count, a point and two stroke integers.
 */
namespace BRANENO.Lib.Abstract {
	public struct AbstractRegionSt {
		public byte Status;
		public byte Code;
		public byte Texture;
		public byte Focus;

		public int Pixels;
		public Geometric.CorePointSt Gravity;
		public int IndexStroke;
		public int NumberOfStroke;
	}
}
