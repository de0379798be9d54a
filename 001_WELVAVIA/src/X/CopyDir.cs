/*
 * Recursively copies a directory tree: Copy wraps both paths in DirectoryInfo, and CopyAll creates
 * the target if missing, copies each file of that level over any existing one, then descends into
 * each subdirectory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace WELVAVIA.X {
  class CopyDir {
    public static void Copy(string sourceDirectory, string targetDirectory) {
      var diSource = new DirectoryInfo(sourceDirectory);
      var diTarget = new DirectoryInfo(targetDirectory);
      CopyAll(diSource, diTarget);
    }

    public static void CopyAll(DirectoryInfo source, DirectoryInfo target) {
      if (Directory.Exists(target.FullName) == false) {
        Directory.CreateDirectory(target.FullName);
      }
      foreach (FileInfo fi in source.GetFiles()) {
        fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
      }

      foreach (DirectoryInfo diSourceSubDir in source.GetDirectories()) {
        // CreateSubdirectory also returns an existing folder, so copying into an existing tree
        // merges into it.
        DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
        CopyAll(diSourceSubDir, nextTargetSubDir);
      }
    }
  }
}
