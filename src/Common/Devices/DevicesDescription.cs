/*
 * Describes each supported storage device in a static table and supplies the block-number mappings
 * that some entries use. Each DevicesInfo entry pairs a Device value with optional section
 * schemas, the geometry of a BlockDeviceInfo (constructor argument, BlockCount, MaxBlockCount,
 * BadBlockCount), an optional ToPhysical delegate and the FSInfo descriptors offered for it, each
 * built with the entry's own Device value. The static methods below the table take a block number
 * and a maximum block count (two also take a side selector) and return a position in the image.
 * They apply a per-track sector interleave, a per-track skew, a track shift or a plain offset with
 * wraparound. The static initializer builds the table once, and the mapping methods keep no state
 * and depend only on their arguments.
 */
using System;
using Ru.RenleRen.Windows.WindowsFS;
using Ru.RenleRen.DEC.FS.PDP11;
using Ru.RenleRen.DigitalResearch.FS;

namespace Ru.RenleRen.Common.Devices {
    /// <summary>
    /// Has only static members, so the table and the mappings are used without an instance. The
    /// field initializer runs before DevicesInfo is first read, and the method groups it stores in
    /// ToPhysical are static, so they need no instance either.
    /// </summary>
    public static class DevicesDescription {

        /// <summary>
        /// The array reference is readonly, but its elements and their properties are not, so a
        /// change to an entry is seen by every reader of the table. Entries run from Path and the
        /// generic Disk, through the record devices Tape, TU60 and TM11, to the block devices from
        /// TU56 on. The BlockDeviceInfo constructor argument is 512, 256, 128 or 64 here. Each FS
        /// descriptor states its own BlockSize, which can differ from that argument: RX01 passes
        /// 128, yet its XXDP descriptor uses 512. R8X01, R8X50 and RS64 offer no descriptor at all.
        /// </summary>
        public static readonly DeviceInfo[] DevicesInfo = {
            // Path
            new PathDeviceInfo() { Device = Device.Path                
                                 , SectionSchemas = new[] { SectionSchemas.Path }
                                 , FSInfos = new FS.FSInfo[] {
                                                                new WinFSInfo (Device.Path),
                                                                
                                                              },
                                },
            
            // Disks
            new BlockDeviceInfo (512){ // Диски
                Device = Device.Disk
                ,SectionSchemas = new[] { SectionSchemas.DU, SectionSchemas.CF10, SectionSchemas.CF11, SectionSchemas.CF12 }
                ,BadBlockCount = default(Int32)
                ,BlockCount = default(Int32)
                ,MaxBlockCount= default(Int32)
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.Disk){
                        // The layout values chain together. The UFD starts at 0x43 = 67 and spans
                        // 234 blocks (67..300), so the bitmap starts at 67 + 234 = 301. Its 69
                        // blocks end at 369, and PreallocatedBlocks 370 = 301 + 69 is the first
                        // block after them. MFD blocks 1 and 2 and the monitor at 3 sit below the
                        // UFD. BlockCount 65535 is fixed here, while the device entry leaves its
                        // own counts at 0 and carries the DU and CF section schemas. The DOS11
                        // descriptor that follows repeats every value.
                        UFDFirstBlockN = 0x43
                        ,UFDBlocksCount = 234
                        ,BitmapFirstBlockN = 301
                        ,BitmapsBlocksCount = 69
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 65535
                        ,PreallocatedBlocks = 370
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 3
                    }
                    ,new DOS11FSInfo (Device.Disk){
                        UFDFirstBlockN = 0x43
                        ,UFDBlocksCount = 234
                        ,BitmapFirstBlockN = 301
                        ,BitmapsBlocksCount = 69
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 65535
                        ,PreallocatedBlocks = 370
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 3
                    }
                    ,new RT11FSInfo (Device.Disk){
                        BlockSize = 512
                        ,BlockCount = 65535
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.Disk){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.Disk){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },
            new RecordDeviceInfo (){// Ленточные накопители
                 Device = Device.Tape
                 ,SectionSchemas = new[] { SectionSchemas.Tape }
                 , FSInfos = new FS.FSInfo[] {
                                               new MTDOS11FSInfo (Device.Tape),
                                               new MTBRU1FSInfo (Device.Tape),
                                             },
            },

            new RecordDeviceInfo (){// TU60
                 Device = Device.TU60
                 , FSInfos = new FS.FSInfo[] {
                                               new CAPS11FSInfo (Device.TU60),
                                             },
            },
            new RecordDeviceInfo (){//TM11
                 Device = Device.TM11
                 , SectionSchemas = new[] { SectionSchemas.Tape }
                 , FSInfos = new FS.FSInfo[] {
                                               new MTDOS11FSInfo (Device.TM11),
                                               new MTBRU1FSInfo (Device.TM11),
                                             },
            },

            new BlockDeviceInfo (512){
                Device = Device.TU56
                ,HasReverseIO = true
                ,BadBlockCount = default(Int32)
                ,BlockCount = 578
                ,MaxBlockCount = 578
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.TU56){
                        // MFD blocks 64 and 65 are followed directly by the UFD at 66..67 and the
                        // single bitmap block at 68. PreallocatedBlocks 69 = 68 + 1 therefore
                        // counts every block up to the end of the bitmap. Interleave is 5 here,
                        // against 1 on most other entries, and the monitor starts at 24.
                        // BlockCount 578 matches the device entry's BlockCount and MaxBlockCount.
                        // TU56 is the only entry in the table that sets HasReverseIO.
                        UFDFirstBlockN = 66
                        ,UFDBlocksCount = 2
                        ,BitmapFirstBlockN = 68
                        ,BitmapsBlocksCount = 1
                        ,MFD1 = 64
                        ,MFD2 = 65
                        ,BlockSize = 512
                        ,BlockCount = 578
                        ,PreallocatedBlocks = 69
                        ,Interleave = 5
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 24
                    }
                    ,new DOS11FSInfo (Device.TU56){
                        UFDFirstBlockN = 66
                        ,UFDBlocksCount = 2
                        ,BitmapFirstBlockN = 68
                        ,BitmapsBlocksCount = 1
                        ,MFD1 = 64
                        ,MFD2 = 65
                        ,BlockSize = 512
                        ,BlockCount = 578
                        ,PreallocatedBlocks = 69
                        ,Interleave = 5
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 24
                    }
                    ,new RT11FSInfo (Device.TU56){
                        BlockSize = 512
                        ,BlockCount = 578
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 1
                    }
                    ,new ODS1FSInfo(Device.TU56){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.TU56){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.TU58
                ,BadBlockCount = default(Int32)
                ,BlockCount = 512
                ,MaxBlockCount = 512
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.TU58){
                        // The UFD spans 3..18 (16 blocks). The bitmap starts at 19 = 3 + 16 and
                        // runs four blocks to 22, and the monitor starts at 23 = 19 + 4, right
                        // after it. This descriptor and its DOS11 twin state BlockCount 988, while
                        // the device entry and the RT11 and ODS1 descriptors give 512. The same
                        // 3/16/19/4/23 layout recurs for RX02, RX50, RX50S and HX.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 988
                        ,PreallocatedBlocks = 51
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new DOS11FSInfo (Device.TU58) {
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 988
                        ,PreallocatedBlocks = 51
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new RT11FSInfo(Device.TU58){
                        BlockSize = 512
                        ,BlockCount = 512
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 1
                    }
                    ,new ODS1FSInfo(Device.TU58){
                        BlockSize = 512
                        ,BlockCount = 512
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.TU58){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (128){
                Device = Device.CPM8
                ,ToPhysical = CPM8ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 2002
                ,MaxBlockCount = 2002
                ,FSInfos = new FS.FSInfo[] {
                    new CPMFSInfo (Device.CPM8){
                        // Boot block 0 plus the system area at 1..51 fill 1 + 51 = 52 blocks. That
                        // is exactly tracks 0 and 1 of 26 sectors, the two tracks CPM8ToPhysical
                        // leaves in order. A cluster is 8 * 128 = 1024 bytes, which holds 1024 /
                        // 32 = 32 directory entries of DirectoryEntryLength 32. BlockCount 2002 =
                        // 77 * 26 matches the device entry's count.
                        BlockSize = 128
                        ,BlockCount = 2002
                        ,ClusterLengthInBlocks = 8
                        ,BootBlockFrom = 0
                        ,BootBlockSize = 1
                        ,SystemAreaFrom = 1
                        ,SystemAreaSize = 51
                        ,DirectoryClusterStart = 0
                        ,DirectoryClusterEnd = 1
                        ,DirectoryEntryLength = 32
                    }
                },
            },

            new BlockDeviceInfo (128){
                Device = Device.RX01
                ,ToPhysical = RX01RX02ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 2002
                ,MaxBlockCount = 2002
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RX01){
                        // BlockCount 494 covers 76 of the 77 tracks: (77 - 1) * 26 = 1976 device
                        // blocks, and 1976 * 128 / 512 = 494, with 128 the constructor argument
                        // and 512 this BlockSize. RX01RX02ToPhysical moves each track up by one
                        // and wraps the last onto track 0. The layout is MFD 1 and 2, UFD 3..6,
                        // one bitmap block at 7, the monitor from 8 and 40 preallocated blocks.
                        // Apple repeats these numbers.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 1
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 494
                        ,PreallocatedBlocks = 40
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 8
                    }
                    ,new DOS11FSInfo (Device.RX01){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 1
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 494
                        ,PreallocatedBlocks = 40
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 8
                    }
                    ,new RT11FSInfo(Device.RX01){
                        BlockSize = 512
                        ,BlockCount = 494
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 1
                    }
                    ,new ODS1FSInfo(Device.RX01){
                        BlockSize = 512
                        ,BlockCount = 494
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RX01){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (256){
                Device = Device.RX02
                ,ToPhysical = RX01RX02ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 2002
                ,MaxBlockCount = 2002
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RX02){
                        // The track arithmetic is the same as for RX01, but with a constructor
                        // argument of 256: 1976 * 256 / 512 = 988. RX02 shares RX01RX02ToPhysical,
                        // so its mapping still assumes 26 sectors per track. The layout is the one
                        // TU58 uses, with 55 preallocated blocks instead of 51. RT11 gets 4
                        // directory segments here, against 1 on RX01.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 988
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new DOS11FSInfo (Device.RX02){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 988
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new RT11FSInfo(Device.RX02){
                        BlockSize = 512
                        ,BlockCount = 988
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                    ,new ODS1FSInfo(Device.RX02){
                        BlockSize = 512
                        ,BlockCount = 988
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RX02){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (128){
                Device = Device.R8X01
                ,ToPhysical = RX08ToPhysical2
                ,BadBlockCount = default(Int32)
                ,BlockCount = 2002
                ,MaxBlockCount = 2002
                ,FSInfos = new FS.FSInfo []{
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.FD1
                ,ToPhysical = FD1ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 1216 + 26 // Sectors needed for BOOT
                ,MaxBlockCount = 1242
                ,FSInfos = new FS.FSInfo []{
                    new RT11FSInfo(Device.FD1){
                        // BlockCount 1242 = 1216 + 26 lets RT11 reach every image position.
                        // FD1ToPhysical sends logical blocks 0..1215 to positions 26..1241 and
                        // blocks 1216..1241 back to positions 0..25, so the descriptor spans the
                        // whole image of MaxBlockCount 1242.
                        BlockSize = 512
                        ,BlockCount = 1216 + 26
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RX50
                ,ToPhysical = RX50ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 800
                ,MaxBlockCount = 800
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RX50){
                        // 800 blocks make 80 tracks of 10 sectors, the geometry RX50ToPhysical
                        // assumes. The layout matches RX02: UFD 3..18, bitmap 19..22, monitor at
                        // 23 and 55 preallocated blocks, with BlockCount 800 instead of 988.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 800
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new DOS11FSInfo (Device.RX50){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 800
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new RT11FSInfo(Device.RX50){
                        BlockSize = 512
                        ,BlockCount = 800
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                    ,new ODS1FSInfo(Device.RX50){
                        BlockSize = 512
                        ,BlockCount = 800
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RX50){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RX50S
                ,ToPhysical = RX50ToPhysicalS
                ,BadBlockCount = default(Int32)
                ,BlockCount = 800
                ,MaxBlockCount = 800
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RX50S){
                        // The descriptors are the same as for RX50. Only the mapping differs:
                        // RX50ToPhysicalS shifts each block by 10, one track, with wraparound and
                        // no interleave.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 800
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new DOS11FSInfo (Device.RX50S){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 800
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new RT11FSInfo(Device.RX50S){
                        BlockSize = 512
                        ,BlockCount = 800
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                    ,new ODS1FSInfo(Device.RX50S){
                        BlockSize = 512
                        ,BlockCount = 800
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RX50S){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.DSRX50
                ,ToPhysical = DSRX50ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 1600
                ,MaxBlockCount = 1600
                ,FSInfos = new FS.FSInfo []{
                    new RT11FSInfo(Device.DSRX50){
                        // 1600 blocks are two sides of 800. DSRX50ToPhysical sends blocks 0..799
                        // to side 0 and 800..1599 to side 1, and the image alternates the two
                        // sides track by track. Unlike single-sided RX50, this entry has no XXDP
                        // or DOS11 descriptor.
                        BlockSize = 512
                        ,BlockCount = 1600
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                    ,new ODS1FSInfo(Device.DSRX50){
                        BlockSize = 512
                        ,BlockCount = 1600
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.DSRX50){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.DRX50S
                ,ToPhysical = RX50ToPhysicalS
                ,BadBlockCount = default(Int32)
                ,BlockCount = 1600
                ,MaxBlockCount = 1600
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.DRX50S){
                                    // Shares RX50ToPhysicalS with RX50S, but with 1600 blocks. If
                                    // 1600 is passed as maxBlkNum, the shift of 10 wraps at block
                                    // 1590, which maps to 0, rather than at block 790.
                                    BlockSize = 512
                                    ,BlockCount = 1600
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (512){
                Device = Device.DRX50S2
                ,ToPhysical = RX50ToPhysicalS2
                ,BadBlockCount = default(Int32)
                ,BlockCount = 1600
                ,MaxBlockCount = 1600
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.DRX50S2){
                                    // RX50ToPhysicalS2 shifts by 20 rather than 10. With a
                                    // maxBlkNum of 1600, block 0 maps to 20 and block 1580 maps to
                                    // 0.
                                    BlockSize = 512
                                    ,BlockCount = 1600
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (512){
                Device = Device.R8X50
                ,ToPhysical = RX50ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 800
                ,MaxBlockCount = 800
                ,FSInfos = new FS.FSInfo []{
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.OSA0
                ,ToPhysical = OSA0ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 800
                ,MaxBlockCount = 1600
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.OSA0){
                                    // BlockCount 800 is one side, while MaxBlockCount 1600 is the
                                    // whole two-sided image. OSA0ToPhysical puts blocks 0..799 on
                                    // the side-0 tracks, the even image tracks, so block 0 maps to
                                    // position 20.
                                    BlockSize = 512
                                    ,BlockCount = 800
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (512){
                Device = Device.OSA1
                ,ToPhysical = OSA1ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 800
                ,MaxBlockCount = 1600
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.OSA1){
                                    // Same as OSA0, but on side 1, the odd image tracks: block 0
                                    // maps to position 30 instead of 20.
                                    BlockSize = 512
                                    ,BlockCount = 800
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (512){
                Device = Device.OSAH0
                ,ToPhysical = OSAHToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 800
                ,MaxBlockCount = 800
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.OSAH0){
                                    // MaxBlockCount stays at 800 here. OSAHToPhysical lays out a
                                    // single side of 80 tracks of 10 sectors, and for these 800
                                    // blocks it gives the same positions as RX50ToPhysical.
                                    BlockSize = 512
                                    ,BlockCount = 800
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (512){
                Device = Device.OSAH1
                ,ToPhysical = OSAHToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 800
                ,MaxBlockCount = 800
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.OSAH1){
                                    // Identical to OSAH0 down to the mapping method; only the
                                    // Device value differs.
                                    BlockSize = 512
                                    ,BlockCount = 800
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (256){              // Размер блока 256 слов т = 512 байт
                Device = Device.Apple
                ,ToPhysical = AppleToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 560
                ,MaxBlockCount = 560
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.Apple){
                        // BlockCount 280 is half of the device entry's 560 = 35 * 16 sectors. The
                        // XXDP layout is the RX01 one: MFD 1 and 2, UFD 3..6, bitmap at 7, monitor
                        // from 8 and 40 preallocated blocks.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 1
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 280
                        ,PreallocatedBlocks = 40
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 8
                    }
                    ,new DOS11FSInfo (Device.Apple){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 1
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 280
                        ,PreallocatedBlocks = 40
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 8
                    }
                    ,new RT11FSInfo(Device.Apple){
                        BlockSize = 512
                        ,BlockCount = 280
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                }
            },

            new BlockDeviceInfo (256){              // Размер блока 256 слов т = 512 байт
                Device = Device.Apple0
                ,ToPhysical = Apple0ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 560
                ,MaxBlockCount = 1120
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.Apple0){
                                    // MaxBlockCount 1120 = 70 * 16 covers both sets of tracks that
                                    // AppleToPhysicalC interleaves in the image. BlockCount 560
                                    // covers the 35 tracks that dev 0 selects, and the RT11 count
                                    // of 280 is half of that.
                                    BlockSize = 512
                                    ,BlockCount = 280
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (256){              // Размер блока 256 слов т = 512 байт
                Device = Device.Apple1
                ,ToPhysical = Apple1ToPhysical
                ,BadBlockCount = default(Int32)
                ,BlockCount = 560
                ,MaxBlockCount = 1120
                ,FSInfos = new FS.FSInfo []{
                                new RT11FSInfo(Device.Apple1){                                    
                                    // Same sizes as Apple0. Apple1ToPhysical passes dev 1, so
                                    // block 0 lands at image position 48 instead of 32.
                                    BlockSize = 512
                                    ,BlockCount = 280
                                    ,FirstDirectoryBlockN = 6
                                    ,ReplacableBadBlocks = 0
                                    ,DirectorySegmentCount = 4
                                }
                    }
            },

            new BlockDeviceInfo (128){                // Размер блока 128 слов, те 256 байт 
                                                                //и кластера 512 байт
                Device = Device.RS11
                ,BadBlockCount = default(Int32)
                ,BlockCount = 4096
                ,MaxBlockCount = 4096
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RS11){
                        // Here the bitmap, 4..8, comes before the UFD at 9..13, and MFD2 is 3,
                        // between MFD1 and the bitmap. BlockSize is 128 in XXDP and DOS11, against
                        // 512 in all other XXDP and DOS11 descriptors, and BlockCount 4096 equals
                        // the device count. The DOS11 descriptor repeats these values except
                        // PreallocatedBlocks, which is 560 there against 128 here. RT11 counts
                        // 1024 blocks of 512, a quarter of 4096.
                        UFDFirstBlockN = 0x09
                        ,UFDBlocksCount = 5
                        ,BitmapFirstBlockN = 4
                        ,BitmapsBlocksCount = 5
                        ,MFD1 = 1
                        ,MFD2 = 3
                        ,BlockSize = 128
                        ,BlockCount = 4096
                        ,PreallocatedBlocks = 128
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 10
                    }
                    ,new DOS11FSInfo (Device.RS11){
                        UFDFirstBlockN = 0x09
                        ,UFDBlocksCount = 5
                        ,BitmapFirstBlockN = 4
                        ,BitmapsBlocksCount = 5
                        ,MFD1 = 1
                        ,MFD2 = 3
                        ,BlockSize = 128
                        ,BlockCount = 4096
                        ,PreallocatedBlocks = 560
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 10
                    }
                    ,new RT11FSInfo(Device.RS11){
                        BlockSize = 512
                        ,BlockCount = 1024
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                    ,new ODS1FSInfo(Device.RS11){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RS11){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (64){       // Размер блока 64 слова == 128 байт == 1
                                                        // то есть RS64 сойдёт за RS11
                Device = Device.RS64
                ,BadBlockCount = default(Int32)
                ,BlockCount = 2048
                ,MaxBlockCount= 2048
                ,FSInfos = new FS.FSInfo []{
                }
            },

            new BlockDeviceInfo (128){
                Device = Device.RS03
                ,BadBlockCount = default(Int32)
                ,BlockCount = 4096
                ,MaxBlockCount = 4096
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RS03){
                        // The UFD spans 3..6, the bitmap 7..8, and the monitor starts at 9 = 7 +
                        // 2, with 41 blocks preallocated. BlockCount 989 counts blocks of
                        // BlockSize 512, while the device holds 4096 blocks with a constructor
                        // argument of 128.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 989
                        ,PreallocatedBlocks = 41
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 9
                    }
                    ,new DOS11FSInfo (Device.RS03){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 989
                        ,PreallocatedBlocks = 41
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 9
                    }
                    ,new RT11FSInfo(Device.RS03)
                    {
                        BlockSize = 512
                        ,BlockCount = 989
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                    ,new ODS1FSInfo(Device.RS03)
                    {
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RS03)
                    {
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (256){
                Device = Device.RS04
                ,BadBlockCount = default(Int32)
                ,BlockCount = 4096
                ,MaxBlockCount = 4096
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RS04){
                        // The descriptors are identical to RS03, although this device entry passes
                        // 256 to the constructor instead of 128.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 989
                        ,PreallocatedBlocks = 41
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 9
                    }
                    ,new DOS11FSInfo (Device.RS04){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 4
                        ,BitmapFirstBlockN = 7
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 989
                        ,PreallocatedBlocks = 41
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 9
                    }
                    ,new RT11FSInfo(Device.RS04){
                        BlockSize = 512
                        ,BlockCount = 989
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 4
                    }
                    ,new ODS1FSInfo(Device.RS04){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RS04){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (256){
                Device = Device.RK024
                ,BadBlockCount = default(Int32)
                ,BlockCount = 4800
                ,MaxBlockCount = 4800+72
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RK024){
                        // MFD2 and the bitmap sit at the very end of the 4800 blocks: MFD2 at
                        // 4794, then the bitmap at 4795..4799, so 4794 + 1 + 5 = 4800. The UFD
                        // spans 3..18, and the monitor starts at 24 with Interleave 5, as on TU56.
                        // MaxBlockCount adds 72 blocks beyond BlockCount.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 4795
                        ,BitmapsBlocksCount = 5
                        ,MFD1 = 1
                        ,MFD2 = 4794
                        ,BlockSize = 512
                        ,BlockCount = 4800
                        ,PreallocatedBlocks = 69
                        ,Interleave = 5
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 24
                    }
                    ,new DOS11FSInfo (Device.RK024){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 4795
                        ,BitmapsBlocksCount = 5
                        ,MFD1 = 1
                        ,MFD2 = 4794
                        ,BlockSize = 512
                        ,BlockCount = 4800
                        ,PreallocatedBlocks = 69
                        ,Interleave = 5
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 24
                    }
                    ,new RT11FSInfo(Device.RK024){
                        BlockSize = 512
                        ,BlockCount = 4800
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 16
                    }
                    ,new ODS1FSInfo(Device.RK024){
                        BlockSize = 512
                        ,BlockCount = 4800
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RK024){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RK035
                ,BadBlockCount = default(Int32)
                ,BlockCount = 4800
                ,MaxBlockCount = 4800+72
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RK035){
                        // The descriptors match RK024, although this device passes 512 to the
                        // constructor instead of 256.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 4795
                        ,BitmapsBlocksCount = 5
                        ,MFD1 = 1
                        ,MFD2 = 4794
                        ,BlockSize = 512
                        ,BlockCount = 4800
                        ,PreallocatedBlocks = 69
                        ,Interleave = 5
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 24
                    }
                    ,new DOS11FSInfo (Device.RK035){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 4795
                        ,BitmapsBlocksCount = 5
                        ,MFD1 = 1
                        ,MFD2 = 4794
                        ,BlockSize = 512
                        ,BlockCount = 4800
                        ,PreallocatedBlocks = 69
                        ,Interleave = 5
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 24
                    }
                    ,new RT11FSInfo(Device.RK035){
                        BlockSize = 512
                        ,BlockCount = 4800
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 16
                    }
                    ,new ODS1FSInfo(Device.RK035){
                        BlockSize = 512
                        ,BlockCount = 4800
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RK035){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (256){
                Device = Device.RL01
                ,BadBlockCount = 20
                ,BlockCount = 20440
                ,MaxBlockCount = 20480
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RL01){
                        // The bitmap comes first here, 2..23 (22 blocks), then the UFD from 0x18 =
                        // 24 for 146 blocks to 169. The monitor starts at 0xaa = 170 = 24 + 146,
                        // and PreallocatedBlocks is 0xc8 = 200. MFD2 = ~0 evaluates to -1.
                        // BlockCount is 255 * 40 = 10200, while RT11 and ODS1 take 10200 + 25 =
                        // 10225. The device entry has BadBlockCount 20 and MaxBlockCount 20480 =
                        // 20440 + 40.
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 255 * 40
                        ,PreallocatedBlocks = 0xc8
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xaa
                    }
                    ,new DOS11FSInfo (Device.RL01){
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 255 * 40
                        ,PreallocatedBlocks = 0xc8
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xaa
                    }
                    ,new RT11FSInfo(Device.RL01){
                        BlockSize = 512
                        ,BlockCount = 255 * 40 + 25
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 16
                    }
                    ,new ODS1FSInfo(Device.RL01){
                        BlockSize = 512
                        ,BlockCount = 255 * 40 + 25
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RL01){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (256){
                Device = Device.RL02
                ,BadBlockCount = 20
                ,BlockCount = 40920
                ,MaxBlockCount = 40960
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RL02){
                        // Same layout as RL01 with the counts doubled. BlockCount 20460 is half of
                        // the device's 40920, and RT11 and ODS1 take 20465.
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 20460
                        ,PreallocatedBlocks = 0xc8
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xaa
                    }
                    ,new DOS11FSInfo (Device.RL02){
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 20460
                        ,PreallocatedBlocks = 0xc8
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xaa
                    }
                    ,new RT11FSInfo(Device.RL02){
                        BlockSize = 512
                        ,BlockCount = 20465
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 16
                    }
                    ,new ODS1FSInfo(Device.RL02){
                        BlockSize = 512
                        ,BlockCount = 20465
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RL02){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (256){
                Device = Device.RL02v2         // Соответствует Устройству RL0
                ,BadBlockCount = 20
                ,BlockCount = 40920
                ,MaxBlockCount = 40960
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RL02v2){
                        // Same as RL02 except PreallocatedBlocks 0xca = 202 and MonitorFirstBlock
                        // 0xbd = 189. This entry offers only XXDP and DOS11.
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 20460
                        ,PreallocatedBlocks = 0xca
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xbd
                    }
                    ,new DOS11FSInfo (Device.RL02v2){
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 20460
                        ,PreallocatedBlocks = 0xca
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xbd
                    }
                }
            },

            new BlockDeviceInfo (256){
                Device = Device.RL02v3         // Соответствует Устройству RL1(DL2)
                ,BadBlockCount = 20
                ,BlockCount = 40920
                ,MaxBlockCount = 40960
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RL02v3){
                        // PreallocatedBlocks is 0xcb = 203, while the monitor stays at 0xaa = 170
                        // as on RL02. This entry offers only XXDP and DOS11.
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 20460
                        ,PreallocatedBlocks = 0xcb
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xaa
                    }
                    ,new DOS11FSInfo (Device.RL02v3){
                        UFDFirstBlockN = 0x18
                        ,UFDBlocksCount = 146
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 22
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 20460
                        ,PreallocatedBlocks = 0xcb
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xaa
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RK06
                ,BadBlockCount = default(Int32)
                ,BlockCount = 27104
                ,MaxBlockCount = 27104+22
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RK06){
                        // The bitmap spans 2..30 (29 blocks), then the UFD from 0x1f = 31 for 96
                        // blocks to 126. The monitor starts at 0x7f = 127 = 31 + 96, and
                        // PreallocatedBlocks is 0x9d = 157. RK06 and RK07 are the only entries
                        // whose RT11 and ODS1 descriptors set 32 replaceable bad blocks.
                        // MaxBlockCount adds 22 blocks.
                        UFDFirstBlockN = 0x1f
                        ,UFDBlocksCount = 96
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 29
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 27104
                        ,PreallocatedBlocks = 0x9d
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0x7f
                    }
                    ,new DOS11FSInfo (Device.RK06){
                        UFDFirstBlockN = 0x1f
                        ,UFDBlocksCount = 96
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 29
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 27104
                        ,PreallocatedBlocks = 0x9d
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0x7f
                    }
                    ,new RT11FSInfo(Device.RK06){
                        BlockSize = 512
                        ,BlockCount = 27104
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 32
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RK06){
                        BlockSize = 512
                        ,BlockCount = 27104
                        ,replacable_bad_blocks = 32
                    }
                    ,new BRU1FSInfo(Device.RK06){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RK07
                ,BadBlockCount = default(Int32)
                ,BlockCount = 53768
                ,MaxBlockCount = 53768+22
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RK07){
                        // The descriptors repeat RK06's values, including BlockCount 27104, while
                        // this device entry's BlockCount is 53768.
                        UFDFirstBlockN = 0x1f
                        ,UFDBlocksCount = 96
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 29
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 27104
                        ,PreallocatedBlocks = 0x9d
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0x7f
                    }
                    ,new DOS11FSInfo (Device.RK07){
                        UFDFirstBlockN = 0x1f
                        ,UFDBlocksCount = 96
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 29
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 27104
                        ,PreallocatedBlocks = 0x9d
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0x7f
                    }
                    ,new RT11FSInfo(Device.RK07){
                        BlockSize = 512
                        ,BlockCount = 27104
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 32
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RK07){
                        BlockSize = 512
                        ,BlockCount = 27104
                        ,replacable_bad_blocks = 32
                    }
                    ,new BRU1FSInfo(Device.RK07){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RP02
                ,BadBlockCount = default(Int32)
                ,BlockCount = 40000
                ,MaxBlockCount = 40000+600
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RP02){
                        // The UFD starts at 3 and runs 0xaa = 170 blocks to 172. The bitmap starts
                        // at 0xad = 173 = 3 + 170 and takes two blocks, the monitor starts at 0xdf
                        // = 223, and PreallocatedBlocks is 0xff = 255. BlockCount is -1 in XXDP,
                        // DOS11 and RT11, and 0xFFFFFFFF in ODS1 and BRU1. The device holds 40000
                        // blocks, with 600 more in MaxBlockCount.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xad
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = -1
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new DOS11FSInfo (Device.RP02){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xad
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = -1
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new RT11FSInfo(Device.RP02){
                        BlockSize = 512
                        ,BlockCount = -1
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RP02){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RP02){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RP03
                ,BadBlockCount = default(Int32)
                ,BlockCount = 80000
                ,MaxBlockCount = 80000+1200
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RP03){
                        // Same descriptors as RP02. The device counts double: 80000 blocks plus
                        // 1200.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xad
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = -1
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new DOS11FSInfo (Device.RP03){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xad
                        ,BitmapsBlocksCount = 2
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = -1
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new RT11FSInfo(Device.RP03){
                        BlockSize = 512
                        ,BlockCount = -1
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RP03){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RP03){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo(512){
                Device = Device.RP04
                ,BadBlockCount = default(Int32)
                ,BlockCount = 171798
                ,MaxBlockCount = 171798
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RP04){
                        // Same start as RP02, but 50 bitmap blocks, 173..222, end right below the
                        // monitor at 0xdf = 223 = 173 + 50. BlockCount 48 * 1000 = 48000 and the
                        // RT11 count 0xffff = 65535 are both below the device's 171798.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xAD
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new DOS11FSInfo (Device.RP04){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xAD
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new RT11FSInfo(Device.RP04){
                        BlockSize = 512
                        ,BlockCount = 0xffff
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RP04){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RP04){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RP05
                ,BadBlockCount = default(Int32)
                ,BlockCount = 171798
                ,MaxBlockCount = 171798
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RP05){
                        // Same descriptors and device counts as RP04.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xAD
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new DOS11FSInfo (Device.RP05){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xAD
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new RT11FSInfo(Device.RP05){
                        BlockSize = 512
                        ,BlockCount = 0xffff
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RP05){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RP05){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo(512){
                Device = Device.RP06
                ,BadBlockCount = default(Int32)
                ,BlockCount = 340670
                ,MaxBlockCount = 340670
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RP06){
                        // Same descriptors as RP04; only the device count differs, at 340670
                        // blocks.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xAD
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new DOS11FSInfo (Device.RP06){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 0xaa
                        ,BitmapFirstBlockN = 0xAD
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xdf
                    }
                    ,new RT11FSInfo(Device.RP06){
                        BlockSize = 512
                        ,BlockCount = 0xffff
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RP06){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RP06){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RM023
                ,BadBlockCount = default(Int32)
                ,BlockCount = 131680
                ,MaxBlockCount = 131680
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RM023){
                        // The bitmap comes first at 2..51 (50 blocks), then the UFD from 0x34 = 52
                        // for 0xAA = 170 blocks to 221. The monitor starts at 0xde = 222 = 52 +
                        // 170, and 255 blocks are preallocated. MFD2 is ~0, which is -1, as on the
                        // RL entries and on RK06 and RK07.
                        UFDFirstBlockN = 0x34
                        ,UFDBlocksCount = 0xAA
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 48000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xde
                    }
                    ,new DOS11FSInfo (Device.RM023){
                        UFDFirstBlockN = 0x34
                        ,UFDBlocksCount = 0xAA
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 48000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xde
                    }
                    ,new RT11FSInfo(Device.RM023){
                        BlockSize = 512
                        ,BlockCount = 0xffff
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RM023){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RM023){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo(512){
                Device = Device.RM05
                ,BadBlockCount = default(Int32)
                ,BlockCount = 500384
                ,MaxBlockCount = 500384
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.RM05){
                        // Same descriptors as RM023, with 48 * 1000 = 48000 blocks; the device
                        // holds 500384.
                        UFDFirstBlockN = 0x34
                        ,UFDBlocksCount = 0xAA
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xde
                    }
                    ,new DOS11FSInfo (Device.RM05){
                        UFDFirstBlockN = 0x34
                        ,UFDBlocksCount = 0xAA
                        ,BitmapFirstBlockN = 2
                        ,BitmapsBlocksCount = 50
                        ,MFD1 = 1
                        ,MFD2 = ~0
                        ,BlockSize = 512
                        ,BlockCount = 48*1000
                        ,PreallocatedBlocks = 0xff
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 0xde
                    }
                    ,new RT11FSInfo(Device.RM05){
                        BlockSize = 512
                        ,BlockCount = 0xffff
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new ODS1FSInfo(Device.RM05){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                    ,new BRU1FSInfo(Device.RM05){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo(512){                  // DU - под unit можно расширить 
                                                                                // маловероятное устройство
                Device = Device.DU
                ,SectionSchemas = new[] { SectionSchemas.DU }
                ,BadBlockCount = default(Int32)
                ,BlockCount = default(Int32)
                ,MaxBlockCount= default(Int32)
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.DU){
                        // Same shape as the Disk entry, but 32 blocks lower. The UFD starts at
                        // 0x23 = 35 for 234 blocks to 268, and the bitmap starts at 269 = 35 + 234
                        // for 69 blocks; on Disk these are 67 and 301. BlockCount is 0 here and in
                        // the device entry, and PreallocatedBlocks is 0x20 = 32. The list holds
                        // four descriptors and has no ODS1.
                        UFDFirstBlockN = 0x23
                        ,UFDBlocksCount = 234
                        ,BitmapFirstBlockN = 269
                        ,BitmapsBlocksCount = 69
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 0
                        ,PreallocatedBlocks = 0x20
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 3
                    }
                    ,new DOS11FSInfo (Device.DU){
                        UFDFirstBlockN = 0x23
                        ,UFDBlocksCount = 234
                        ,BitmapFirstBlockN = 269
                        ,BitmapsBlocksCount = 69
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 0
                        ,PreallocatedBlocks = 0x20
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 3
                    }
                    ,new RT11FSInfo (Device.DU){
                        BlockSize = 512
                        ,BlockCount = 0xFFFF
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                    ,new BRU1FSInfo(Device.DU){
                        BlockSize = 512
                        ,BlockCount = 0xFFFFFFFF
                        ,replacable_bad_blocks = 0
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.RD,
                ToPhysical = RDToPhysical,
                BadBlockCount = default(Int32),
                BlockCount = default(Int32),
                MaxBlockCount= default(Int32),
                FSInfos = new FS.FSInfo []{
                        new RT11FSInfo (Device.RD){
                            // The device counts stay at 0, while RT11 fixes 0xFFFF = 65535 blocks.
                            // RDToPhysical shifts each block by one, wrapping on maxBlkNum.
                            BlockSize = 512
                            ,BlockCount = 0xFFFF
                            ,FirstDirectoryBlockN = 6
                            ,ReplacableBadBlocks = 0
                            ,DirectorySegmentCount = 31
                        }
                        ,new ODS1FSInfo(Device.RD){
                            BlockSize = 512
                            ,BlockCount = 0xFFFFFFFF
                            ,replacable_bad_blocks = 0
                        }
                        ,new BRU1FSInfo(Device.RD){
                            BlockSize = 512
                            ,BlockCount = 0xFFFFFFFF
                            ,replacable_bad_blocks = 0
                        }
                }
            },

            new BlockDeviceInfo (512){                 // HX
                Device = Device.HX
                ,SectionSchemas = new[] { SectionSchemas.DU }
                ,BadBlockCount = default(Int32)
                ,BlockCount = default(Int32)
                ,MaxBlockCount= default(Int32)
                ,FSInfos = new FS.FSInfo []{
                    new XXDPFSInfo(Device.HX){
                        // The RX50 layout with BlockCount 1600. The entry carries the DU section
                        // schema and sets no ToPhysical.
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 1600
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new DOS11FSInfo (Device.HX){
                        UFDFirstBlockN = 0x03
                        ,UFDBlocksCount = 16
                        ,BitmapFirstBlockN = 19
                        ,BitmapsBlocksCount = 4
                        ,MFD1 = 1
                        ,MFD2 = 2
                        ,BlockSize = 512
                        ,BlockCount = 1600
                        ,PreallocatedBlocks = 55
                        ,Interleave = 1
                        ,BootBlockN = 0
                        ,MonitorFirstBlock = 23
                    }
                    ,new RT11FSInfo (Device.HX){
                        BlockSize = 512
                        ,BlockCount = 0xFFFF
                        ,FirstDirectoryBlockN = 6
                        ,ReplacableBadBlocks = 0
                        ,DirectorySegmentCount = 31
                    }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.DWK,
                ToPhysical = DWKToPhysical,
                BadBlockCount = default(Int32),
                BlockCount = default(Int32),
                MaxBlockCount= default(Int32),
                FSInfos = new FS.FSInfo []{
                        new RT11FSInfo (Device.DWK){
                            // As on RD, the device counts are 0 and RT11 fixes 65535 blocks.
                            // DWKToPhysical rotates the sectors within each 16-sector track.
                            BlockSize = 512
                            ,BlockCount = 0xFFFF
                            ,FirstDirectoryBlockN = 6
                            ,ReplacableBadBlocks = 0
                            ,DirectorySegmentCount = 31
                        }
                        ,new ODS1FSInfo(Device.DWK){
                            BlockSize = 512
                            ,BlockCount = 0xFFFFFFFF
                            ,replacable_bad_blocks = 0
                        }
                        ,new BRU1FSInfo(Device.DWK){
                            BlockSize = 512
                            ,BlockCount = 0xFFFFFFFF
                            ,replacable_bad_blocks = 0
                        }
                }
            },

            new BlockDeviceInfo (512){
                Device = Device.MY
                ,BadBlockCount = default(Int32)
                ,BlockCount = 1600
                ,MaxBlockCount= 1600
                ,FSInfos = new FS.FSInfo []{
                        new RT11FSInfo (Device.MY){
                            // 1600 blocks with no ToPhysical. RT11 has 31 directory segments here,
                            // where the other 1600-block RT11 descriptors (DSRX50, DRX50S,
                            // DRX50S2) use 4.
                            BlockSize = 512
                            ,BlockCount = 1600
                            ,FirstDirectoryBlockN = 6
                            ,ReplacableBadBlocks = 0
                            ,DirectorySegmentCount = 31
                        }
                        ,new ODS1FSInfo(Device.MY){
                            BlockSize = 512
                            ,BlockCount = 1600
                            ,replacable_bad_blocks = 0
                        }
                        ,new BRU1FSInfo(Device.MY){
                            BlockSize = 512
                            ,BlockCount = 0xFFFFFFFF
                            ,replacable_bad_blocks = 0
                        }
                }
            }
        };

        /// <summary>
        /// Reorders the sectors within each 26-sector track from track 2 up and leaves tracks 0 and
        /// 1 in order; the track itself never moves. The result depends only on blkNum. Block 53
        /// (track 2, sector 1) maps to 2 * 26 + 6 = 58.
        /// </summary>
        public static long CPM8ToPhysical(long blkNum, long maxBlkNum){
            // Splits the block into track and sector, 26 sectors per track: block 60 gives track
            // 2, sector 8.
            long trackN = blkNum / 26;
            long sectorI = blkNum % 26;
            // Tracks 0 and 1 (blocks 0..51) keep their order. Under the CPM8 descriptor these are
            // the boot block and the 51 system-area blocks.
            if(trackN >= 2){
                // Multiplying by 6 reaches only even slots. Sectors i and i + 13 land on the same
                // slot, because 13 * 6 = 78 = 3 * 26, so adding i / 13 moves sectors 13..25 to the
                // odd slot beside it, and the 26 sectors fill 26 different slots. Sector 1 goes to
                // 6, sector 5 to 30 % 26 = 4, sector 13 to 0 + 1 = 1, and sector 25 to 150 % 26 +
                // 1 = 21.
                sectorI = (sectorI * 6) % 26 + sectorI / 13;
            }
            // Rebuilds the linear position on the same track, so the result stays within blkNum's
            // own track.
            return trackN * 26 + sectorI;
        }

        /// <summary>
        /// Interleaves 26-sector tracks two to one, skews each track by 6 slots and moves every
        /// track up by one, wrapping the last of 77 tracks to track 0. RX01 and RX02 both use it,
        /// so the mapping assumes 26 sectors per track whatever the block size.
        /// </summary>
        public static long RX01RX02ToPhysical(long blkNum, long maxBlkNum){
            // Track and sector, 26 sectors per track: block 1976 is track 76, sector 0.
            long trackN = blkNum / 26;
            // Doubling puts consecutive sectors two slots apart: sectors 0..12 take 0, 2, .., 24,
            // and sectors 13..25 would take 26..50.
            long sectorI = (blkNum % 26) << 1;
            // Adding one to the second half turns 26..50 into 27..51, which the modulo below
            // reduces to the odd slots 1..25. Without it, sector 13 would land on slot 0 together
            // with sector 0.
            if(sectorI >= 26){
                sectorI += 1;
            }
            // Adds a skew of 6 slots per track after the interleave, modulo 26. Block 13 gives (27
            // + 0) % 26 = 1, and block 26 (track 1, sector 0) gives 6.
            long psn = ( sectorI +6 * trackN) % 26;
            // Shifts the track by one: tracks 0..75 move to 1..76, and logical track 76 (blocks
            // 1976..2001) wraps to track 0. Block 0 ends at 26, and block 26 at 2 * 26 + 6 = 58.
            trackN = (trackN + 1) % 77;
            return trackN * 26 + psn;
        }

        /// <summary>
        /// Interleaves 26-sector tracks three to one and moves each track up by one, wrapping the
        /// last of 77 tracks to 0. Unlike RX08ToPhysical2, it adds no per-track skew. Block 1 goes
        /// to 26 + 3 = 29, and block 9 to 26 + 27 % 26 = 27.
        /// </summary>
        public static long RX08ToPhysical(long blkNum, long maxBlkNum) {
            // Splits the block into track and sector, 26 sectors per track.
            long trackN = blkNum / 26;
            long sectorI = (blkNum % 26) * 3;
            // 3 is coprime to 26, so i * 3 % 26 already gives each sector a slot of its own; a
            // shift for the wrapped ones would put two sectors on one slot.
            long psn = sectorI % 26;
            // The track shift matches RX01RX02ToPhysical: logical tracks 0..75 move to 1..76, and
            // track 76 wraps to 0.
            trackN = (trackN + 1) % 77;
            return trackN * 26 + psn;
        }

        /// <summary>
        /// R8X01 uses this variant. It adds the same 6-slot skew per track as RX01RX02ToPhysical on
        /// top of the three-to-one interleave. Block 26 (track 1, sector 0) goes to 2 * 26 + 6 =
        /// 58, and block 27 to 52 + (3 + 6) % 26 = 61.
        /// </summary>
        public static long RX08ToPhysical2(long blkNum, long maxBlkNum) {
            long trackN = blkNum / 26;
            // Puts consecutive sectors three slots apart: sector 9 gives 27, and the modulo below
            // brings it to 1 before the skew.
            long sectorI = (blkNum % 26) * 3;
            // As in RX08ToPhysical, no shift: the 26 sectors take 26 distinct slots.
            long psn = ( sectorI +6 * trackN) % 26;
            // Moves the track up by one and wraps track 76 to 0, so block 0 lands at 26.
            trackN = (trackN + 1) % 77;
            return trackN * 26 + psn;
        }

        /// <summary>
        /// For the first 1216 blocks, uses 16-sector tracks, skews each track by 4 and places them
        /// after 26 leading image blocks. Blocks from 1216 on map back onto those 26. Over the FD1
        /// count of 1242 blocks, each image position 0..1241 is hit exactly once.
        /// </summary>
        public static long FD1ToPhysical(long blkNum, long maxBlkNum) {
            long res = blkNum;
            // 1216 = 76 tracks of 16 sectors, so block 1215 is sector 15 of track 75.
            if(blkNum < 1216) {
                long trackN = blkNum / 16;
                // Rotates the sector by 4 per track without interleaving: block 17 (track 1,
                // sector 1) gives (1 + 4) % 16 = 5.
                long psn = (blkNum % 16 + 4 * trackN) % 16;
                // Offsets by the 26 leading blocks, so block 0 lands at 26 and block 17 at 26 + 16
                // + 5 = 47.
                res = 26 + trackN * 16 + psn;
            } else {
                // Blocks 1216..1241 become positions 0..25, the leading part of the image: block
                // 1241 gives 25.
                res -= 1216;
            }
            return res;
        }

        /// <summary>
        /// Applies the RX01RX02ToPhysical scheme to 10-sector tracks: a two-to-one interleave, a
        /// skew of 2 per track and a one-track shift that wraps track 79 to 0 over 80 tracks (800
        /// blocks).
        /// </summary>
        public static long RX50ToPhysical(long blkNum, long maxBlkNum){
            long trackN = blkNum / 10;
            // Sectors 0..4 take slots 0, 2, .., 8, and sectors 5..9 take 10..18 before the step
            // below.
            long sectorI = (blkNum % 10) << 1;
            // Turns 10..18 into 11..19, which reduce to the odd slots 1..9, so the ten sectors
            // fill ten different slots. Without it, sector 5 would share slot 0 with sector 0.
            if(sectorI >= 10){
                sectorI += 1;
            }
            // Skews by 2 per track: block 5 gives 11 % 10 = 1, and block 10 (track 1, sector 0)
            // gives 2.
            long psn = ( sectorI +2 * trackN) % 10;
            // Block 0 ends at 10 and block 10 at 2 * 10 + 2 = 22. Block 790 (track 79) wraps to
            // track 0 and ends at (0 + 158) % 10 = 8.
            trackN = (trackN + 1) % 80;
            return trackN * 10 + psn;
        }

        /// <summary>
        /// Treats the first 800 blocks as side 0 and the next 800 as side 1, and maps each half
        /// with the RX50ToPhysical interleave, skew and track shift. The image stores tracks of the
        /// two sides alternately. For blocks 0..1599, side is 0 or 1.
        /// </summary>
        public static long DSRX50ToPhysical(long blkNum, long maxBlkNum){
            long side = blkNum / (10*80);
            // Reduces the block to its position within its side, so the two halves go through the
            // same track and sector arithmetic.
            blkNum = blkNum % (10*80);
            long trackN = blkNum / 10;
            long sectorI = (blkNum % 10) << 1;
            if(sectorI >= 10){
                sectorI += 1;
            }
            // The skew uses the track within the side, so block 800 gets the same sector slot as
            // block 0.
            long psn = ( sectorI +2 * trackN) % 10;
            trackN = (trackN + 1) % 80;
            // Track t of side s sits at image track 2t + s. Block 0 maps to (1 * 2 + 0) * 10 = 20,
            // and block 800 to (1 * 2 + 1) * 10 = 30, the next ten blocks of the image.
            return (trackN*2 + side) * 10 + psn;
        }

        /// <summary>
        /// Shifts the whole volume by one 10-sector track, with wraparound and no interleave. With
        /// maxBlkNum 800, block 0 maps to 10 and block 790 to 0. maxBlkNum must be nonzero, since a
        /// long remainder by zero raises DivideByZeroException.
        /// </summary>
        public static long RX50ToPhysicalS(long blkNum, long maxBlkNum){
            return (blkNum + 10) % maxBlkNum;
        }

        /// <summary>
        /// Shifts by two 10-sector tracks instead of one. With maxBlkNum 1600, block 0 maps to 20
        /// and block 1580 to 0. maxBlkNum must be nonzero, as in RX50ToPhysicalS.
        /// </summary>
        public static long RX50ToPhysicalS2(long blkNum, long maxBlkNum){
            return (blkNum + 20) % maxBlkNum;
        }

        /// <summary>
        /// Side 0 of a two-sided image: block 0 maps to (1 * 2 + 0) * 10 = 20.
        /// </summary>
        public static long OSA0ToPhysical(long blkNum, long maxBlkNum){
            return OSAToPhysicalC(0, blkNum, maxBlkNum);
        }

        /// <summary>
        /// Side 1: block 0 maps to (1 * 2 + 1) * 10 = 30, the ten image blocks right after side 0's
        /// first track.
        /// </summary>
        public static long OSA1ToPhysical(long blkNum, long maxBlkNum){
            return OSAToPhysicalC(1, blkNum, maxBlkNum);
        }

        /// <summary>
        /// This is the same as DSRX50ToPhysical, except the side comes from dev instead of the
        /// block number. A volume of 800 blocks thus reads every other track of a 1600-block image.
        /// dev must be 0 or 1, or tracks of the other side are hit.
        /// Blocks 800..1599 take the other side, so saving the image keeps both volumes.
        /// </summary>
        public static long OSAToPhysicalC(long dev, long blkNum, long maxBlkNum){
            long trackN = blkNum / 10;
            long sectorI = (blkNum % 10) << 1;
            if(sectorI >= 10){
                sectorI += 1;
            }
            // The skew uses trackN before it wraps, so track 80 gets (0 + 160) % 10 = 0, the same
            // slot as track 0.
            long psn = ( sectorI +2 * trackN) % 10;
            // Flips the side once the block passes 80 tracks. Block 800 of dev 0 gets trackN 80,
            // side 1 and track 81 % 80 = 1, and ends at (2 + 1) * 10 + 0 = 30, the same position
            // as block 0 of dev 1.
            dev ^= trackN / 80;
            trackN = (trackN + 1) % 80;
            // Image track 2t + dev holds track t of the chosen side, so block 0 of dev 0 ends at
            // (1 * 2 + 0) * 10 = 20.
            return (trackN*2 + dev ) * 10 + psn;
        }

        /// <summary>
        /// For blocks 0..799, gives the same positions as RX50ToPhysical, built in a different
        /// order: the skew goes into an even slot first and the odd flag is added afterwards. Block
        /// 15 maps to 23 both ways.
        /// </summary>
        public static long OSAHToPhysical(long blkNum, long maxBlkNum){
            long trackN = blkNum / 10;
            // The sector within the track, 0..9, before interleaving.
            long sectorI = (blkNum % 10);
            // Places every sector on an even slot, 2 * trackN + 2 * sector modulo 10: block 14
            // (track 1, sector 4) gives (2 + 8) % 10 = 0.
            sectorI = (trackN*2 %10  + sectorI*2 ) %10;
            // Sectors 5..9 reach the same even slots as sectors 0..4, so they move to the odd slot
            // just above. That slot is at most 9, because the even slot is at most 8. Block 15
            // gives (2 + 10) % 10 + 1 = 3.
            if(blkNum % 10 >= 5){
                sectorI += 1;
            }
            // Shifts the track up by one. Track 79 becomes 80 and wraps to 0 on the next line, so
            // block 790 maps to 8, as in RX50ToPhysical.
            trackN += 1;
            if(trackN > 79) trackN = 0;
            return trackN * 10 + sectorI;
        }

        /// <summary>
        /// Maps 16-sector tracks with a three-to-one interleave, a skew of 4 slots that repeats
        /// every four tracks, and a one-track shift over 35 tracks (560 blocks). Because 3 and 16
        /// share no factor, sector * 3 % 16 gives each sector its own slot.
        /// </summary>
        public static long AppleToPhysical(long blkNum, long maxBlkNum){        // 16 секторов в дорожке, 35 дорожек на диске
            long trackN = blkNum / 16;
            long sectorI = blkNum % 16;
            // Block 1 goes to 16 + 3 = 19, and block 6 to 16 + 18 % 16 = 18. Block 16 (track 1)
            // goes to 32 + 4 = 36. Block 544 (track 34, skew 4 * 2 = 8) wraps to track 0 and ends
            // at 8.
            return ((trackN+1) % 35) * 16 + (4*(trackN%4) + sectorI*3) % 16;
        }

        /// <summary>
        /// Selects dev 0: block 0 maps to (1 * 2 + 0) * 16 = 32.
        /// </summary>
        public static long Apple0ToPhysical(long blkNum, long maxBlkNum){        // 16 секторов в дорожке, 35 дорожек на диске
            return AppleToPhysicalC(0, blkNum, maxBlkNum);
        }

        /// <summary>
        /// Selects dev 1: block 0 maps to (1 * 2 + 1) * 16 = 48.
        /// </summary>
        public static long Apple1ToPhysical(long blkNum, long maxBlkNum){        // 16 секторов в дорожке, 35 дорожек на диске
            return AppleToPhysicalC(1, blkNum, maxBlkNum);
        }

        /// <summary>
        /// This is the same interleave as AppleToPhysical over an image of 70 tracks. dev 0 selects
        /// the even tracks and dev 1 the odd ones.
        /// Blocks past the 35 tracks of the volume take the other tracks, so saving the image keeps
        /// both volumes.
        /// </summary>
        public static long AppleToPhysicalC(long dev, long blkNum, long maxBlkNum){        // 16 секторов в дорожке, 35 дорожек на диске
            long trackN = blkNum / 16;
            long sectorI = blkNum % 16;
            // Flips the selector once the block passes 35 tracks: block 560 of dev 0 gets trackN
            // 35 and dev 1.
            dev ^= trackN / 35;
            // Image track 2t + dev holds track t of the chosen set. The skew still follows trackN
            // % 4, so block 560 of dev 0 lands at ((36 % 35) * 2 + 1) * 16 + (4 * 3 + 0) % 16 = 48
            // + 12 = 60.
            return (((trackN+1) % 35)*2 + dev) * 16 + (4*(trackN%4) + sectorI*3) % 16;
        }

        /// <summary>
        /// Moves every block up by one, with wraparound: with maxBlkNum 1000, block 0 maps to 1 and
        /// block 999 to 0. maxBlkNum must be nonzero, since a long remainder by zero raises
        /// DivideByZeroException.
        /// </summary>
        public static long RDToPhysical(long blkNum, long maxBlkNum){
            return (blkNum + 1) % maxBlkNum;
        }

        /// <summary>
        /// Rotates sectors by one within each 16-sector track and keeps the track: block 0 maps to
        /// 1, block 14 to 15, block 15 to 0 and block 31 to 16.
        /// </summary>
        public static long DWKToPhysical(long blkNum, long maxBlkNum){
            long trackN = blkNum / 16;
            // The modulo keeps the result inside the track, so physical sector 0 of each track
            // holds that track's last logical sector, 15.
            long sectorI = (blkNum % 16 + 1) % 16;
            return trackN * 16 + sectorI;
        }

    }
}
