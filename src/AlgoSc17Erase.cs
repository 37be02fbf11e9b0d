using System;
using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoPhy;

namespace AlgoSoySc17
{
    [Serializable]
    public class AlgoSc17Erase : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => false;
        public bool Enabled { get; set; } = true;

        public string Name => "Chip Erase";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        private readonly IAlgoFpgaApi _fpgaApi;
        private readonly Sc17Parms _parms;
        private readonly AlgoSc17Data _deviceData;

        public AlgoSc17Erase(VhdlMB3_V03Api fpgaApi, Sc17Parms parms, AlgoSc17Data deviceData)
        {
            _fpgaApi = fpgaApi;
            _parms = parms;
            _deviceData = deviceData;
        }
        public void Run()
        {
            //CMDSEQ Regions
            UInt32 cmdSeqFlashEnd = (_parms.SkipErasingOfLastSector == true) ? (_parms.CmdSeqFlashSize - _parms.SectorSize) : (_parms.CmdSeqFlashSize);
            UInt32 cmdSeqFlashStart = (_parms.SkipErasingOfFirstSector == true) ? (_parms.SectorSize) : (0);

            //Erase CMDSEQ Flash
            UInt32 error = EraseFlash(Sc17Const.FLASH_CTRL_BASE_ADDRESS, cmdSeqFlashStart, cmdSeqFlashEnd, "CMDSEQ");
            if (error != 0)
            {
                throw new ViperException(ErrorCodes.AlgoDriverPerformBlockEraseFailed, $"DUT{_parms.DutId}: Block Erase failed for CMDSEQ Flash. Error code 0x{error:X}.");
            }
            else if (_deviceData.HasFw == true)
            {
                //
                // After erase, reprogram and start up the device firmware for next housekeeping
                // e.g. reset and reprogram of the boot device.
                //
                _parms.AlgoRef.PreRegionOperations[1].Run(); // AlgoSc17BootDevice
                _parms.AlgoRef.PreRegionOperations[3].Run(); // AlgoSc17InitializeDevice
            }

            if (_parms.CpuFlashSize > 0)
            {
                //Erase CPU FLash
                //Try to erase it for 5 times...
                for(uint retryCount = 0; retryCount < 5; retryCount++)
                {
                    error = EraseFlash(0x2D400, 0x0, _parms.CpuFlashSize, "CPU");
                    if (error == 0)
                    {
                        //break if there are no problems...
                        break;
                    }
                    else
                    {
                        //
                        // After erase, reprogram and start up the device firmware for next housekeeping
                        // e.g. reset and reprogram of the boot device.
                        //
                        _parms.AlgoRef.PreRegionOperations[1].Run(); // AlgoSc17BootDevice
                        _parms.AlgoRef.PreRegionOperations[3].Run(); // AlgoSc17InitializeDevice
                    }
                }

                // if there was an error...
                if (error != 0)
                {
                    throw new ViperException(ErrorCodes.AlgoDriverPerformBlockEraseFailed, $"DUT{_parms.DutId}: Block Erase failed for CPU Flash. Error code 0x{error:X}.");
                }
            }
        }

        /// <summary>
        /// Erases the sectors from flashStart up to the exclusive end address flashEnd. Erasing
        /// stops at the first sector that returns a nonzero code, and that code is returned.
        /// </summary>
        private UInt32 EraseFlash(UInt32 flashControlBase, UInt32 flashStart, UInt32 flashEnd, string flashName)
        {
            UInt32 nErr = 0;

            UInt32 flashEnableValue = 0;
            // FLASH_ENABLE_REG is read once, and every sector write is built from that single
            // value, so changes the chip makes between sectors are not picked up.
            var response = _parms.AlgoSpiDesignSc17.ReadData32(ref flashEnableValue, flashControlBase + Sc17Const.REG_FLASH_CTRL_FLASH_ENABLE_OFFSET);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.AlgoDriverPerformBlockEraseFailed, $"DUT{_parms.DutId}: Failed to read FLASH_ENABLE_REG for {flashName} Flash. {response.ResponseString}.");
            }

            //Erase Sectors
            for (UInt32 sectorAddr = flashStart; sectorAddr < flashEnd && nErr == 0; sectorAddr += Sc17Const.FLASH_SECT_SIZE) // 4kByte sectors
            {
                // Count through the sectors
                UInt32 data;

                // First sector and 2nd  sector need special treatment...
                if (sectorAddr == 0x0000 || sectorAddr == 0x1000)
                {
                    // Clear bit 4 to 0, set Erase bit (2) to 1
                    data = (flashEnableValue & ~Sc17Const.FLASH_ENABLE_BOOT_PROTECT) | Sc17Const.FLASH_ENABLE_SERASE;
                }
                else
                {
                    // Set Erase bit (2) to 1
                    data = flashEnableValue | Sc17Const.FLASH_ENABLE_SERASE;
                }
                response = _parms.AlgoSpiDesignSc17.WriteData32(flashControlBase + Sc17Const.REG_FLASH_CTRL_FLASH_ENABLE_OFFSET, data);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.AlgoDriverPerformBlockEraseFailed, $"DUT{_parms.DutId}: Writing FLASH_ENABLE_REG for {flashName} Flash failed. {response.ResponseString}.");
                }

                nErr = _parms.AlgoSpiDesignSc17.EraseSector(flashControlBase, sectorAddr);
            }

            return nErr;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            //no additional errors...
            //NOTE: required errors are checked before this Validate step is called.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            //no test...
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
