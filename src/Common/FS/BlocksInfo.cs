/*
 * Builds a map between logical blocks and physical device blocks, and records for each logical
 * block the files that claim it and how many claims there are. It then renders that map as text.
 * The constructor lays out the mapping once, and Set is called for each block reference. Render
 * walks the blocks in order and merges neighbours with the same description and count into one
 * range line. It splits a range wherever a block appears in the bad block table. A physical
 * listing follows the logical one only when the two numberings differ.
 */
using Ru.RenleRen.Support.Converters;
using System;
using System.Collections.Generic;

using Ru.RenleRen.Helpers;

using Ru.RenleRen.Common.Devices;

namespace Ru.RenleRen.Common.FS {
  public class BlocksInfo {
    /// <summary>
    /// Both suffixes are three characters long, so single-block labels such as "Logical block  N 5"
    /// line up with range labels such as "Logical blocks N 3-7".
    /// </summary>
    private const string SingleBlock = "  N";
    private const string NBlocks     = "s N";
    /// <summary>
    /// True when the device is interlaced or a logical block spans more than one physical block;
    /// otherwise the physical listing would repeat the logical one.
    /// </summary>
    readonly private bool hasLogicalVSPhysicalDifferences;
    private readonly string[] blockDesc;
    private readonly uint[] blockRefCount;
    /// <summary>
    /// Indexed by physical block; holds the owning logical block, or -1 when no logical block maps
    /// there.
    /// </summary>
    private readonly long[] physicalBlockRefs;
    /// <summary>
    /// Slots that fall past the device's block count keep -1.
    /// </summary>
    private readonly long[,] logicalBlockRefs; // logicalBlockNo x interlacing [block ref]

    public BlocksInfo(long logicalBlocksCount, int physicalsInLogicalCount, DeviceInfo pDeviceInfo) {
      blockDesc = new string[logicalBlocksCount];
      blockDesc.Clear(string.Empty);
      blockRefCount = new uint[logicalBlocksCount];
      blockRefCount.Clear(0U);
      BlockDeviceInfo blkDeviceInfo = pDeviceInfo as BlockDeviceInfo;

      // A block device with a non-zero MaxBlockCount fixes the physical size; otherwise it is the
      // logical count times physicals per logical, e.g. 100 logical blocks of 2 give 200.
      long blockCount = blkDeviceInfo.IsNotNull() && blkDeviceInfo.MaxBlockCount != 0 ? blkDeviceInfo.MaxBlockCount : logicalBlocksCount * physicalsInLogicalCount;
      physicalBlockRefs = new long[blockCount];
      for (int i = 0; i < blockCount; i++) {
        physicalBlockRefs[i] = -1;
      }
      logicalBlockRefs = new long[logicalBlocksCount, physicalsInLogicalCount];
      for (int j = 0; j < logicalBlocksCount; j++) {
        for (int k = 0; k < physicalsInLogicalCount; k++) {
          logicalBlockRefs[j, k] = -1;
        }
      }
      bool isInterlaced = blkDeviceInfo.IsNotNull() && blkDeviceInfo.IsInterlaced;
      hasLogicalVSPhysicalDifferences = isInterlaced || physicalsInLogicalCount != 1;
      for (int l = 0; l < logicalBlocksCount; l++) {
        for (int m = 0; m < physicalsInLogicalCount; m++) {
          int lbi = physicalsInLogicalCount * l + m;
          // The break leaves only the inner loop, but every later logical block also breaks at
          // once, so blocks beyond the device stay unmapped.
          if (lbi >= blockCount) {
            break; //for
          }
          // lbi is the linear position of slot m of block l. An interlaced device translates it
          // through ToPhysical; otherwise it is the physical number itself, so logical 3 with 2
          // per logical owns physicals 6 and 7.
          if (isInterlaced) {
            long phbi = blkDeviceInfo.ToPhysical(lbi, blockCount);
            physicalBlockRefs[phbi] = l;
            logicalBlockRefs[l, m] = phbi;
          }
          else {
            physicalBlockRefs[lbi] = l;
            logicalBlockRefs[l, m] = (long)lbi;
          }
        }
      }
    }

    public (string blockDesc, long blockRefCount) GetLogical(long BlockNo)
      => (blockDesc[BlockNo], blockRefCount[BlockNo]);

    /// <summary>
    /// Unmapped physical blocks read as an empty description with no references.
    /// </summary>
    public (string blockDesc, long blockRefCount) GetPhysical(long BlockNo) {
      long lbi = physicalBlockRefs[BlockNo];
      return lbi != -1 ? (blockDesc[lbi], blockRefCount[lbi]) : (string.Empty, 0U);
    }

    /// <summary>
    /// Further claims on a block are joined with " | ". For example, Set(5, "A.SAV") then Set(5,
    /// "B.SAV", "dir", 3) gives "A.SAV | 3:B.SAV - dir" with a count of 2. A zero id adds no
    /// prefix.
    /// </summary>
    public void Set(long BlockNo, string fileName, string desc = "", ushort id = 0) {
      if (desc.IsNotNullOrEmpty()) {
        desc = " - " + desc;
      }
      if (blockDesc[BlockNo].IsNullOrEmpty()) {
        blockDesc[BlockNo] = (id != 0 ? id.ToString() + ":" : string.Empty) + fileName + desc;
      }
      else {
        blockDesc[BlockNo] += " | " + (id != 0 ? id.ToString() + ":" : string.Empty) + fileName + desc;
      }
      blockRefCount[BlockNo]++;
    }

    /// <summary>
    /// Keeps si, the start of the current run, with its description and count. When block i
    /// differs, lines for si..i-1 are written and a new run starts at i.
    /// </summary>
    private void RenderLogical(BadBlockInfo[] BadBlocks, List<string> textBuf) {
      int physicalsPerLogical = logicalBlockRefs.GetLength(1);
      // w, from NumLen of the highest block number, pads every block number so the columns line
      // up. noRunEnd fills the space that a "-end" part takes in a range label.
      int w = (blockDesc.Length - 1).NumLen();
      string noRunEnd = new string(' ', w + 1);
      int si = 0;
      var (siDesc, siRefCount) = GetLogical(si);
      // The extra pass at i == Length carries a count of long.MaxValue, which no real count
      // equals, so the last run is always closed and written.
      for (int i = 0; i <= blockDesc.Length; i++) {
        string currDesc;
        long currRefCount;
        if (i < blockDesc.Length) {
          (currDesc, currRefCount) = GetLogical(i);
        }
        else {
          currDesc = string.Empty;
          currRefCount = long.MaxValue;
        }
        // A run ends when IsCINE holds for the two descriptions or the reference counts differ.
        if (siDesc.IsCINE(currDesc) || currRefCount != siRefCount) {
          bool isSingle = si == i - 1;
          string blockSuffix = isSingle ? SingleBlock : NBlocks;
          string runEnd = !isSingle ? "-" + (i-1).ToString().PadLeft(w) : noRunEnd;
          string runLabel = "Logical block" + blockSuffix + " " + si.ToString().PadLeft(w) + runEnd;
          int runLabelLength = runLabel.Length;
          // Runs that nothing references get no "->" part.
          string links = siRefCount != 0 ? " -> " + siDesc : string.Empty;
          bool hasBlocks = true;
          bool hasBadBlocks = false;
          // Only referenced runs are checked. BlockN is compared with every physical block of each
          // logical block, so one bad physical block marks the logical block bad. On a hit, the
          // good part before it is written first, then a single bad line padded to the run label's
          // width, and si moves past the bad block. For example, run 3-7 with block 5 bad gives
          // lines for 3-4, then 5 marked bad, then 6-7.
          if (siDesc.IsNotNullOrEmpty() && BadBlocks.IsNotNull()) {
            for (int j = si; j < i; j++) {
              hasBlocks = true;
              for (int k = 0; hasBlocks && k < BadBlocks.Length; k++) {
                for (int l = 0; hasBlocks && l < physicalsPerLogical; l++) {
                  if (logicalBlockRefs[j, l] == BadBlocks[k].BlockN) {
                    hasBlocks = false;
                    hasBadBlocks = true;
                    if (j != si) {
                      isSingle = si == j - 1;
                      blockSuffix = isSingle ? SingleBlock : NBlocks;
                      runEnd = !isSingle ? "-" + (j - 1).ToString().PadLeft(w) : noRunEnd;
                      runLabel = "Logical block" + blockSuffix + " " + si.ToString().PadLeft(w) + runEnd;
                      textBuf.Add(runLabel + links);
                    }
                    runLabel = ("Logical block  N " + j.ToString().PadLeft(w)).PadRight(runLabelLength);
                    // Track, head and sector are appended only when TrackN is not -1.
                    string trackHeadSector = BadBlocks[k].TrackN != -1 ? String.Format(" {0} {1} {2}", BadBlocks[k].TrackN, BadBlocks[k].HeadN, BadBlocks[k].SectorN) : string.Empty;
                    string badBlockMark = "  !! bad block !!" + trackHeadSector;
                    textBuf.Add(runLabel + links + badBlockMark);
                    si = j + 1;
                  }
                }
              }
            }
          }
          // hasBlocks ends up telling whether the run's last block was good; if it was bad,
          // nothing is left to print. After a split, the label is rebuilt to cover only si..i-1.
          if (hasBlocks) {
            if (hasBadBlocks) {
              isSingle = si == i - 1;
              blockSuffix = isSingle ? SingleBlock : NBlocks;
              runEnd = !isSingle ? "-" + (i - 1).ToString().PadLeft(w) : noRunEnd;
              runLabel = "Logical block" + blockSuffix + " " + si.ToString().PadLeft(w) + runEnd;
            }
            textBuf.Add(runLabel + links);
          }
          si = i;
          siDesc = currDesc;
          siRefCount = currRefCount;
        }
      }
    }

    /// <summary>
    /// Uses the same run scheme as RenderLogical over physical blocks, but compares BlockN with the
    /// block index directly. Unmapped blocks group into runs with no links.
    /// </summary>
    private void RenderPhysical(BadBlockInfo[] BadBlocks, List<string> textBuf) {
      int w = (physicalBlockRefs.Length - 1).NumLen();
      string noRunEnd = new string(' ', w + 1);
      int si = 0;
      var (siDesc, siRefCount) = GetPhysical(si);
      // A blank line separates the physical listing from the logical one.
      textBuf.Add(string.Empty);
      for (int i = 0; i <= physicalBlockRefs.Length; i++) {
        string currDesc;
        long currRefCount;
        if (i < physicalBlockRefs.Length) {
          (currDesc, currRefCount) = GetPhysical(i);
        }
        else {
          currDesc = string.Empty;
          currRefCount = long.MaxValue;
        }
        if (siDesc.IsCINE(currDesc) || currRefCount != siRefCount) {
          bool isSingle = si == i - 1;
          string blockSuffix = isSingle ? SingleBlock : NBlocks;
          string runEnd = !isSingle ? "-" + (i - 1).ToString().PadLeft(w) : noRunEnd;
          string runLabel = "Physical block" + blockSuffix + " " + si.ToString().PadLeft(w) + runEnd;
          int runLabelLength = runLabel.Length;
          string links = siRefCount != 0 ? " -> " + siDesc : string.Empty;
          bool hasBlocks = true;
          bool hasBadBlocks = false;
          if (siDesc.IsNotNullOrEmpty() && BadBlocks.IsNotNull()) {
            for (int j = si; j < i; j++) {
              hasBlocks = true;
              for (int k = 0; hasBlocks && k < BadBlocks.Length; k++) {
                if (BadBlocks[k].BlockN == j) {
                  hasBlocks = false;
                  hasBadBlocks = true;
                  if (j != si) {
                    isSingle = si == j - 1;
                    blockSuffix = isSingle ? SingleBlock : NBlocks;
                    runEnd = !isSingle ? "-" + (j - 1).ToString().PadLeft(w) : noRunEnd;
                    runLabel = "Physical block" + blockSuffix + " " + si.ToString().PadLeft(w) + runEnd;
                    textBuf.Add(runLabel + links);
                  }
                  runLabel = ("Physical block  N " + j.ToString().PadLeft(w)).PadRight(runLabelLength);
                  string trackHeadSector = BadBlocks[k].TrackN != -1 ? String.Format(" {0} {1} {2}", BadBlocks[k].TrackN, BadBlocks[k].HeadN, BadBlocks[k].SectorN) : string.Empty;
                  string badBlockMark = "  !! bad block !!" + trackHeadSector;
                  textBuf.Add(runLabel + links + badBlockMark);
                  si = j + 1;
                }
              }
            }
          }
          if (hasBlocks) {
            if (hasBadBlocks) {
              isSingle = si == i - 1;
              blockSuffix = isSingle ? SingleBlock : NBlocks;
              runEnd = !isSingle ? "-" + (i - 1).ToString().PadLeft(w) : noRunEnd;
              runLabel = "Physical block" + blockSuffix + " " + si.ToString().PadLeft(w) + runEnd;
            }
            textBuf.Add(runLabel + links);
          }
          si = i;
          siDesc = currDesc;
          siRefCount = currRefCount;
        }
      }
    }

    public void Render(List<string> textBuf, BadBlockInfo[] BadBlocks) {
      RenderLogical(BadBlocks, textBuf);
      if (hasLogicalVSPhysicalDifferences) {
        RenderPhysical(BadBlocks, textBuf);
      }
    }
  }
}
