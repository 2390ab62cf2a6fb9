/*
 * Counts finished steps of a long job, reports each as a percentage of NumberOfCalls, and returns
 * false once cancellation is requested.
 */
using System;
using System.Threading;

using BRANENO.Lib.MathEx;

namespace BRANENO.Lib.ProgBase {

//
// プログレス関連
//

public class CoreProgBase {
  public CancellationToken CancelToken;
  public IProgress<int> ProgressObj;
  public int NumberOfCalls;
  public int Count;

  public CoreProgBase(){
    NumberOfCalls = 1;
    Count = 0;
  }

  public bool Step(){
    try {
      CancelToken.ThrowIfCancellationRequested();
      Count++;
      // Max keeps a zero NumberOfCalls from dividing by zero; Count 5 of NumberOfCalls 20 reports
      // 25.
      ProgressObj.Report(100*Count/CoreMath.Max(1, NumberOfCalls));
      return true;
    }catch (Exception ){
    }
    return false;
  }

}
}
