/*
 * Drives an on-chip flash region through DMA jobs on its flash controller, reached through the SPI
 * design object in Sc17Parms. The region registers one operation object each for program, read,
 * verify and blank check. Callers run each operation as BeginRange, then BeginWrite/EndWrite or
 * Read for each slice, then EndRange. Program and Verify add a partition offset that Put commands
 * can switch, Read adds the region's memory map offset instead, and Blank Check adds neither. A
 * nonzero DMA status ends any of them with a ViperException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoPhy;
using AlgoSpiDesignSoySc17;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoSoySc17
{
    public class AlgoSc17Flash : MemoryRegionV4
    {
        /// <summary>
        /// The slice count handed to the base is regionSize / PageSize in integer division, and the
        /// page size serves as the slice size. For example, a 0x40000-byte region with 0x100-byte
        /// pages gives 0x400 slices of one page each.
        /// </summary>
        public AlgoSc17Flash(string name, uint flashRegBaseAddress, long memoryMapOffset, long regionSize, byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, Sc17Parms parameters, uint partitionOffset = 0)
            : base(name, (regionSize / parameters.PageSize), parameters.PageSize, 0, blankState, parameters.PageSize, false, memoryMapOffset,
                regionFeature)
        {
            // Only Program and Verify receive partitionOffset. Read and Blank Check address the
            // flash without it.
            Operations.Add(new AlgoSc17WriteFlash(api, parameters, name, flashRegBaseAddress, partitionOffset));
            Operations.Add(new AlgoSc17ReadFlash(api, parameters, name, flashRegBaseAddress));
            Operations.Add(new AlgoSc17VerifyFlash(api, parameters, name, flashRegBaseAddress, partitionOffset));
            // Blank check goes into BlankCheckOperation rather than Operations.
            BlankCheckOperation.Add(new AlgoSc17BlankCheckFlash(api, parameters, name, flashRegBaseAddress));
        }

        /// <summary>
        /// Programs flash slice by slice. BeginRange opens write access in the flash enable
        /// register, each BeginWrite/EndWrite pair runs one write DMA at a running address, and
        /// EndRange(int[]) puts the register back as it was.
        /// </summary>
        [Serializable]
        public class AlgoSc17WriteFlash : IConsumeDataV3
        {
            private readonly Sc17Parms _parms;
            private readonly IAlgoFpgaApi _fpgaApi;
            private readonly string _flashName;
            private readonly uint _flashRegBase;
            /// <summary>
            /// Device byte address for the next write DMA. BeginRange sets it, and EndWrite
            /// advances it after each successful slice.
            /// </summary>
            private uint _startOffset;
            private uint _inputDataLen;
            /// <summary>
            /// Enable-register value read in BeginRange, written back unchanged in EndRange(int[]).
            /// </summary>
            private uint _initialValueOfFlashEnableReg;
            /// <summary>
            /// Set in BeginRange and dereferenced in BeginWrite, so BeginRange must run first in
            /// every range.
            /// </summary>
            private IMemoryRegion _currentRegion;
            /// <summary>
            /// Changed by Put but read only in BeginRange, so a change in the middle of a range
            /// takes effect from the next range.
            /// </summary>
            public uint PartitionOffset = 0;

            public long SliceSize { get; set; }


            public AlgoSc17WriteFlash(IAlgoFpgaApi api, Sc17Parms parameters, string flashName, uint flashRegBase, uint partitionOffset = 0)
            {
                _parms = parameters;
                _fpgaApi = api;
                // One page. BeginWrite sizes transfers from the region's SliceSizeBytes, not from
                // this value.
                SliceSize = _parms.PageSize;
                _flashRegBase = flashRegBase;
                _flashName = flashName;
                PartitionOffset = partitionOffset;

            }

            /// <summary>
            /// The byte count is slices × region slice size, truncated to uint. The DMA is only
            /// started here. Its status is collected by EndWrite, so the two calls must alternate.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering BeginWrite (Program): start addr {_startOffset:X}, length {_inputDataLen:X}");


                _parms.AlgoSpiDesignSc17.StartWriteFlashDma(_flashRegBase, _startOffset, _inputDataLen);

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving BeginWrite (Program): start addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering EndWrite (Program) addr {_startOffset:X}, length {_inputDataLen:X}");

                // Returns the outcome of the DMA started in BeginWrite. Zero means success, and
                // any other value is reported as the error code.
                var rdData = _parms.AlgoSpiDesignSc17.MbWaitDma();

                if (rdData != 0)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DUT_PROGRAM_ERROR,
                        $"DUT {_parms.DutId}: Program Flash failed in {_flashName} in address range 0x{_startOffset:X}-0x{_startOffset + slice.Length - 1:X}. Error code: 0x{rdData:X8}");
                }

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving EndWrite (Program) addr {_startOffset:X}, length {_inputDataLen:X}");
                // The address advances only after a successful slice. Example: start 0x20400 and
                // length 0x200 leave the next slice at 0x20600. After a throw, the address stays
                // where it was.
                _startOffset += _inputDataLen;
            }

            /// <summary>
            /// The start address is startSliceIndex × slice size + PartitionOffset. Example: index
            /// 4, slice 0x100, partition 0x20000 gives 0x20400.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;

                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                _startOffset += PartitionOffset;

                // Read initial value of flash enable register
                _initialValueOfFlashEnableReg = 0;
                // If this read fails, the method throws before writing anything. The saved value
                // then stays 0.
                var response =
                    _parms.AlgoSpiDesignSc17.ReadData32(ref _initialValueOfFlashEnableReg, _flashRegBase + Sc17Const.REG_FLASH_CTRL_FLASH_ENABLE_OFFSET);
                if (response.Fail)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE,
                        $"DUT{_parms.DutId}: Failed to read FLASH_ENABLE_REG. {response.ResponseString}.");
                }

                uint flashEnableWrRegVal;
                // Clears the boot-protect bits and sets the write bits, keeping every other bit as
                // read.
                flashEnableWrRegVal = _initialValueOfFlashEnableReg & ~Sc17Const.FLASH_ENABLE_BOOT_PROTECT;
                flashEnableWrRegVal = flashEnableWrRegVal | Sc17Const.FLASH_ENABLE_WRITE;
                response =
                    _parms.AlgoSpiDesignSc17.WriteData32(_flashRegBase + Sc17Const.REG_FLASH_CTRL_FLASH_ENABLE_OFFSET, flashEnableWrRegVal);
                if (response.Fail)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DUT_PROGRAM_ERROR,
                        $"DUT{_parms.DutId}: Writing of FLASH_ENABLE_REG failed. {response.ResponseString}.");
                }
            }

            /// <summary>
            /// Writes back the value saved by BeginRange, undoing the write enable. It relies on
            /// BeginRange having run for the same range.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
                // Restore initial state of flash enable register
                var response = _parms.AlgoSpiDesignSc17.WriteData32(_flashRegBase + Sc17Const.REG_FLASH_CTRL_FLASH_ENABLE_OFFSET, _initialValueOfFlashEnableReg);
                if (response.Fail)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DUT_PROGRAM_ERROR,
                        $"DUT{_parms.DutId}: Writing of FLASH_ENABLE_REG failed. {response.ResponseString}.");
                }
            }

            public void EndRange()
            {
            }

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;
            /// <summary>
            /// Validate and Test always report false.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            public bool Optional { get { return false; } }
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }
            public string Name { get { return "Program"; } }
            public bool ModifiesDevice { get { return true; } }
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Only these two exact strings change the offset, and 131072 is 0x20000. Any other
            /// command leaves the offset as it was, but the current value is still logged. The
            /// method always returns null.
            /// </summary>
            public string Put(string cmd)
            {
                if (cmd == "CpuFlashPartitionStart0x20000")
                {
                    PartitionOffset = 131072;
                }

                if (cmd == "CpuFlashPartitionStart0x0")
                {
                    PartitionOffset = 0;
                }

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: - Put Operation->PartitionOffset: 0x{PartitionOffset:X8}");
                return null;
            }

        }

        /// <summary>
        /// Runs the controller's verify DMA over each slice and reports a nonzero status as
        /// DUT_VERIFY_ERROR. It keeps no running address: every BeginWrite derives the address from
        /// slice.SliceOffset. Its range hooks do nothing.
        /// </summary>
        [Serializable]
        public class AlgoSc17VerifyFlash : IConsumeDataV3
        {
            private readonly Sc17Parms _parms;
            private readonly IAlgoFpgaApi _fpgaApi;
            private readonly string _flashName;
            private readonly uint _flashRegBase;
            private uint _deviceStartAddress;
            private uint _inputDataLen;
            public uint PartitionOffset = 0;

            public long SliceSize { get; set; }


            public AlgoSc17VerifyFlash(IAlgoFpgaApi api, Sc17Parms parameters, string flashName, uint flashRegBase, uint partitionOffset = 0)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = _parms.PageSize;
                _flashRegBase = flashRegBase;
                _flashName = flashName;
                PartitionOffset = partitionOffset;
            }

            public void BeginWrite(IMultiSlice slice)
            {
                // Length and address both use SliceSize, which is one page. Example: SliceOffset
                // 3, 2 slices, page 0x100, partition 0x20000 gives address 0x20300 and length
                // 0x200.
                _inputDataLen = (uint)(slice.NumberOfSlices * SliceSize);

                _deviceStartAddress = (uint)(slice.SliceOffset * SliceSize);
                _deviceStartAddress += PartitionOffset;
                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering BeginWrite Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");

                _parms.AlgoSpiDesignSc17.StartVerifyFlashDma(_flashRegBase, _deviceStartAddress, _inputDataLen);

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving BeginWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering EndWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");

                // Waits on the DMA started by the preceding BeginWrite. The address is not
                // advanced afterwards, because the next BeginWrite recomputes it.
                var ret = _parms.AlgoSpiDesignSc17.MbWaitDma();

                if (ret != 0)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DUT_VERIFY_ERROR,
                        $"DUT {_parms.DutId}: Verify Flash failed in {_flashName} in address range 0x{_deviceStartAddress:X}-0x{_deviceStartAddress + slice.Length - 1:X}. Error code: 0x{ret:X8}");
                }

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving EndWrite (Verify): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            public bool Optional { get { return false; } }
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }
            public string Name { get { return "Verify"; } }
            public bool ModifiesDevice { get { return false; } }
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// PartitionOffset is read in every BeginWrite here, so a Put applies from the next
            /// slice on.
            /// </summary>
            public string Put(string cmd)
            {
                if (cmd == "CpuFlashPartitionStart0x20000")
                {
                    PartitionOffset = 131072;
                }

                if (cmd == "CpuFlashPartitionStart0x0")
                {
                    PartitionOffset = 0;
                }

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: - Put Operation->PartitionOffset: 0x{PartitionOffset:X8}");
                return null;
            }
        }

        /// <summary>
        /// Reads flash into the caller's slice buffers by DMA. BeginRange fixes the start address,
        /// and each Read continues from where the last one ended.
        /// </summary>
        [Serializable]
        public class AlgoSc17ReadFlash : IProduceDataV3
        {
            private readonly Sc17Parms _parms;
            private readonly IAlgoFpgaApi _fpgaApi;
            private readonly string _flashName;
            private readonly uint _flashRegBase;
            private uint _startOffset;
            private uint _readStartAddress;
            private IMemoryRegion _currentRegion;
            public long SliceSize { get; set; }

            public void EndRange()
            {
            }

            public AlgoSc17ReadFlash(IAlgoFpgaApi api, Sc17Parms parameters, string flashName, uint flashRegBase)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = _parms.PageSize;
                _flashRegBase = flashRegBase;
                _flashName = flashName;
            }

            public void Read(IMultiSlice dataSlice)
            {
                // Slice count times region slice size. Each Read in a range starts where the one
                // before it ended.
                var dataCount = (uint)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering Read: addr {_readStartAddress:X}, length {dataCount:X}");


                // ReadFlashDma fills dataSlice.Data and returns a status. A nonzero status throws
                // DUT_READ_ERROR and leaves the address unchanged.
                uint rdData = _parms.AlgoSpiDesignSc17.ReadFlashDma(_flashRegBase, _readStartAddress, dataCount, dataSlice.Data );

                if (rdData != 0)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DUT_READ_ERROR,
                        $"DUT {_parms.DutId}: Failed reading Flash with error " +
                        $"0x{rdData:X} in {_flashName} in address range 0x{_readStartAddress:X}-0x{(_readStartAddress + dataCount - 1):X}.");
                }

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving Read: addr {_readStartAddress:X}, length {dataCount:X}");
                _readStartAddress += dataCount;
            }

            /// <summary>
            /// Must run before Read, which uses _currentRegion.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;

                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                // The address is startSliceIndex × slice size + the region's MemoryMapOffset, cast
                // to uint, with no partition offset. Example: index 2, slice 0x100, map offset
                // 0x10000 gives 0x10200.
                _readStartAddress = _startOffset + (uint)_currentRegion.MemoryMapOffset;
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;
            public bool Optional { get { return false; } }
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }
            public string Name { get { return "Read"; } }
            public bool ModifiesDevice { get { return false; } }
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Put and Get ignore their input and return null.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }

        /// <summary>
        /// Blank-checks flash by running the same verify DMA used by Verify over each slice. It
        /// offers one page of FLASH_BLANK_BYTE values as its repeated data, and a nonzero status is
        /// reported as BLANKCHECK_FAILED. It is the only one of these operations marked Optional.
        /// </summary>
        [Serializable]
        public class AlgoSc17BlankCheckFlash : IRepeatDataV3
        {
            private readonly Sc17Parms _parms;
            private readonly IAlgoFpgaApi _fpgaApi;
            private readonly string _flashName;
            private readonly uint _flashRegBase;
            private uint _deviceStartAddress;
            private uint _inputDataLen;
            private readonly uint _pageSize;
            /// <summary>
            /// One page filled with FLASH_BLANK_BYTE in the constructor. The RepeatData setter
            /// discards values, so the content never changes.
            /// </summary>
            private readonly byte[] _buffer;

            public AlgoSc17BlankCheckFlash(IAlgoFpgaApi api, Sc17Parms parameters, string flashName, uint flashRegBase)
            {
                _parms = parameters;
                _fpgaApi = api;
                _flashRegBase = flashRegBase;
                _flashName = flashName;
                _pageSize = _parms.PageSize;
                _buffer = new byte[_pageSize];
                for (int i = 0; i < _buffer.Length; ++i)
                {
                    _buffer[i] = Sc17Const.FLASH_BLANK_BYTE;
                }
            }

            public void BeginWrite(IMultiSlice slice)
            {
                // SliceSize is the page size. The address carries neither partition nor memory map
                // offset. Example: SliceOffset 5, page 0x100 gives address 0x500.
                _inputDataLen = (uint)(slice.NumberOfSlices * SliceSize);

                _deviceStartAddress = (uint)(slice.SliceOffset * SliceSize);
                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering BeginWrite (BC): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");

                _parms.AlgoSpiDesignSc17.StartVerifyFlashDma(_flashRegBase, _deviceStartAddress, _inputDataLen);

                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving BeginWrite (BC): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");
            }

            public void EndWrite(IMultiSlice slice)
            {
                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Entering EndWrite (BC): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");

                var rdData = _parms.AlgoSpiDesignSc17.MbWaitDma();

                if (rdData != 0)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.BLANKCHECK_FAILED,
                        $"DUT {_parms.DutId}: Blank Check failed in {_flashName} in address range 0x{_deviceStartAddress:X}-0x{_deviceStartAddress + slice.Length - 1:X}. Error code: 0x{rdData:X8}");
                }


                Sc17Helper.WriteDebugLine(
                    $"DUT{_parms.DutId}: Leaving EndWrite (BC): addr {_deviceStartAddress:X}, length {_inputDataLen:X}");
            }
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }

            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
            private bool _enabled = true;
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            public bool Optional { get { return true; } }
            public bool Enabled { get { return _enabled; } set { _enabled = value; } }
            public string Name { get { return "BlankCheck"; } }
            public bool ModifiesDevice { get { return false; } }

            public long SliceSize
            {
                get { return _pageSize; }
            }

            /// <summary>
            /// Both setters below discard the assigned value, so these always report one page and
            /// the blank buffer.
            /// </summary>
            public long RepeatLength
            {
                get { return _pageSize; }
                set { }
            }

            public byte[] RepeatData
            {
                get { return _buffer; }
                set { }
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
        }
    }
}
