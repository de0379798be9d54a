/*
 * Rebuilds the list from a list of ProblemFile: FillCollection first clears existing wrappers,
 * then adds one attached P2PSyncWarning per file in order.
 */
using System.Collections.Generic;

namespace WELVAVIA.X
{
  public class P2PSyncWarningCollection : List<P2PSyncWarning>
  {
    public P2PSyncWarningCollection()
    {
    }

    ~P2PSyncWarningCollection()
    {
      this.ReleaseProblemFiles();
    }

    public void FillCollection(List<ProblemFile> problemFiles)
    {
      this.ReleaseProblemFiles();

      foreach (ProblemFile problemFile in problemFiles)
      {
        P2PSyncWarning syncWarning = new P2PSyncWarning();
        syncWarning.Attach(problemFile);
      
        this.Add(syncWarning);
      }
    }

    public void ReleaseProblemFiles()
    {
      this.Clear();
    }
  }
}
