/*
 * Wraps a ProblemFile, forwarding ObjectID, ProblemType, Path and TeamUniqueId, with setters
 * writing through to the attached object. Attach must come first. Copy calls ProblemFile.Copy on
 * the attached instance instead of replacing it.
 */
namespace WELVAVIA.X
{
  public class P2PSyncWarning
  {
    private ProblemFile _syncWarning;

    public P2PSyncWarning()
    {
    }

    public void Attach(ProblemFile syncWarning)
    {
      this._syncWarning = syncWarning;
    }

    public void Copy(ProblemFile problemFile)
    {
      this._syncWarning.Copy(problemFile);
    }

    public ulong ObjectID
    {
      get
      {
        return _syncWarning.ObjectID;
      }
    }

    public ProblemOperation ProblemType
    {
      get
      {
        return _syncWarning.ProblemType;
      }

      set 
      {
        _syncWarning.ProblemType = value;
      }
    }

    public string Path
    {
      get
      {
        return _syncWarning.Path;
      }

      set 
      {
        _syncWarning.Path = value;
      }
    }

    public ulong TeamUniqueId
    {
      get
      {
        return _syncWarning.TeamUniqueId;
      }

      set 
      {
        _syncWarning.TeamUniqueId = value;
      }
    }
  }
}
