/*
 * Orders file lists. SortFiles moves the files named in a meta file's text lines to the front, in
 * line order. SortFileNames orders plain names by the first of a list of patterns they match, then
 * by name.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Ru.RenleRen.Helpers;

namespace Ru.RenleRen.Common.FS {
  
  public static class FileSort {
    private const uint NoGroup = 0xFFFFFFFF;
    
    private class SortEntry {
      public string Name;
      public uint Group;
    }

    private class SortGroup {
      public uint Group;
      public string Pattern;
      public Regex RegEx;
    }
    
    
    /// <summary>
    /// For each non-empty line, files from lastIdx on are searched for one whose
    /// FullNameWithDoubleCount, with directory separators removed, matches by IsCSEQ. The match is
    /// moved to lastIdx and lastIdx advances. Lines matching nothing are skipped, and unlisted
    /// files keep their relative order after the listed ones. A null order or an invalid stream
    /// leaves the list unchanged.
    /// </summary>
    public static void SortFiles<TFile>(MetaFile order, List<TFile> files) where TFile: BFile {
      if (order.IsNotNull() && order.TextStream.IsNotNull() && order.TextStream.IsValid) {
        StringBlocksImage data = order.TextStream.Data;
        int lastIdx = 0;
        for (int sidx = 0; sidx < data.StringCount; sidx++) {
          string line = data[sidx];
          if (line.IsNotNullOrEmpty()) {
            for (int j = lastIdx; j < files.Count; j++) {
              if (files[j].FullNameWithDoubleCount.Replace(new string(Path.DirectorySeparatorChar, 1), String.Empty).IsCSEQ(line)) {
                // Rotating lastIdx..j right by one keeps the other files in order: [A,B,C,D] with
                // line "C" at lastIdx 0 becomes [C,A,B,D].
                if (lastIdx != j) {
                  TFile file1 = files[j];
                  for (int i = lastIdx; i <= j; i++) {
                    TFile file2 = files[i];
                    files[i]    = file1;
                    file1       = file2;
                  }
                }
                lastIdx++;
                break;
              }
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Sorts pNames in place. pGroups holds one pattern per group, and the group index is the
    /// primary sort key.
    /// </summary>
    public static void SortFileNames(string[] pNames, string[] pGroups) {
      
      SortEntry[] sortEntries = new SortEntry[pNames.Length];
      SortGroup[] sortGroups  = new SortGroup[pGroups.Length];
      for (uint i = 0; i < sortEntries.Length; i++) {
        sortEntries[i] = new SortEntry() { Name = pNames[i], Group = NoGroup };
      }
      for (uint i = 0; i < sortGroups.Length; i++) {
        sortGroups[i] = new SortGroup() { Group = i, Pattern = pGroups[i], RegEx = null };
      }
      for (uint i = 0; i < sortGroups.Length; i++) {
        // A pattern that fails to compile is reported on the console and leaves RegEx null, so
        // that group can only match names exactly.
        try {
          sortGroups[i].RegEx = new Regex(sortGroups[i].Pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        }
        catch (Exception ex) {
          Console.WriteLine("Error compiling regex: " + ex.Message);
        }
      }
      // Exact matches are assigned across all groups first, so a name equal to a later pattern's
      // text is not taken by an earlier regex.
      for (uint i1 = 0; i1 < sortEntries.Length; i1++) {
        for (uint j = 0; j < sortGroups.Length; j++) {
          if (sortGroups[j].Pattern.IsCIEQ(sortEntries[i1].Name)) {
            sortEntries[i1].Group = j;
            break;
          }
        }
      }
      // Names still without a group take the first group whose regex matches. Unmatched names keep
      // NoGroup, the largest uint, and sort last.
      for (uint k = 0; k < sortEntries.Length; k++) {
        if (sortEntries[k].Group == NoGroup) {
          for (uint l = 0; l < sortGroups.Length; l++) {
            if (sortGroups[l].RegEx != null && sortGroups[l].RegEx.IsMatch(sortEntries[k].Name)) {
              sortEntries[k].Group = l;
              break;
            }
          }
        }
      }
      // Sorts by group, then by name ignoring case, ordinal as a host folder lists them, so
      // names of the root come before "[g,m]" directories whatever the culture.
      Array.Sort(sortEntries, (SortEntry n1, SortEntry n2) => {
        if (n1.Group < n2.Group) {
          return -1;
        }
        else if (n1.Group > n2.Group) {
          return 1;
        }
        return String.Compare(n1.Name, n2.Name, StringComparison.OrdinalIgnoreCase);
      });
      for (uint i2 = 0; i2 < sortEntries.Length; i2++) {
        pNames[i2] = sortEntries[i2].Name;
      }
    }
  }
}
