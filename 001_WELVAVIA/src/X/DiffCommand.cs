/*
 * Defines a diff command record and a list type that holds them.
 */
using System;
using System.Collections.Generic;

namespace WELVAVIA.X
{
  public class DiffCommand
  {
    public Byte Command;
    public UInt32 Position;
    public UInt32 Length;
    /// <summary>
    /// Each instance allocates its own 248-byte buffer.
    /// </summary>
    public Byte[] Data = new Byte[248];
  }

  public class DiffCommandArray:List<DiffCommand>
  {
  }
}
