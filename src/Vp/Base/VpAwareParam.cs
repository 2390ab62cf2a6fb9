/*
 * Parameters of the Aware procedure: the CoreAbstract analysis level, how many Gaussian passes
 * spread the focus, and the focus curve applied to the focus channel.
 */
using BRANENO.Lib.Table;

namespace BRANENO.Vp.Base
{
  public class VpAwareParam
  {
    public VpCommonParam Common;
    public int Level;
    public int FocusDiffusion;
    public CoreTable TblFocus;
  }
}
