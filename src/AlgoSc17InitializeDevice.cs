/*
 * Prepares a device so its flash controllers can be used. Run first reads the command-sequencer
 * status. A clear ERROR0 bit marks the shared device data as running firmware, and then the
 * register unlock, PLL start, clock register writes and SPI interface setup are all skipped. The
 * STFA write, flash-controller enabling and the last three register writes run in every case.
 * Every register access goes through helpers that throw a ViperException with VERIFY_FAILURE when
 * a transfer fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using AlgoFoundation;
using AlgoSpiDesignSoySc17;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoSoySc17
{
    [Serializable]
    public class AlgoSc17InitializeDevice : IRun
    {
        private readonly VhdlMB3_V03Api _fpgaApi;
        private readonly Sc17Parms _parms;
        private readonly AlgoSc17Data _deviceData;

        public AlgoSc17InitializeDevice(VhdlMB3_V03Api fpgaApi, Sc17Parms parms, AlgoSc17Data deviceData)
        {
            _fpgaApi = fpgaApi;
            _parms = parms;
            _deviceData = deviceData;
        }

        private bool _enabled = true;

        public bool Optional => false;
        public bool Enabled 
        {
            get => _enabled;
            set => _enabled = value;
        }
        public string Name => "Initialize Device";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        public void Run()
        {
            var cmdSeqStatus = ReadRegister32(Sc17Const.REG_CMDSEQ_STATUS_ADDRESS);
            // HasFw is only ever set to true here, never cleared, so a value already true in
            // _deviceData also skips the setup block. After detection the method sleeps 500 ms.
            if ((cmdSeqStatus & Sc17Const.CMDSEQ_STATUS_ERROR0_MASK) == 0)
            {
                Logger.Info($"DUT {_parms.DutId}: probably executing firmware (CMDSEQ_STATUS_REG=0x{cmdSeqStatus:X8}).");
                _deviceData.HasFw = true;
               
                Logger.Info($"DUT {_parms.DutId}: Default Chip Initialization skipped.");
                Thread.Sleep(500);

            }


            if (!_deviceData.HasFw)
            {
                // dumbed-down checking of the registers we expect to be present
                ReadAndCompareRegister32(0xF4, 0x00, 0xFFFFFFFF);
                WriteRegister32(0xF0, Sc17Const.GC_LOCKUNLOCK_UNLOCK_VALUE);
                ReadAndCompareRegister32(0xD8, 0x00, 0xFFFFFFFF);
                WriteRegister32(0xD4, Sc17Const.GC_OSCWD_LOCKUNLOCK_UNLOCK_VALUE);
                ReadAndCompareRegister32(0x474, 0x00, 0xFFFFFFFF);
                WriteRegister32(0x470, Sc17Const.GC_LOCKUNLOCK_UNLOCK_VALUE);

                ReadAndCompareRegister32(0x21D04, 0x00, 0xFFFFFFFF);
                Thread.Sleep(10);
                WriteRegister32(0x21D00, Sc17Const.GC_LOCKUNLOCK_UNLOCK_VALUE);
                WriteRegister32(0x2C210, 0x003F000E);

                WriteRegister32(0x400, 0x00);

                // IsNoApix selects which register set starts the PLL. Both branches poll bit 0 of
                // a status register.
                if (_parms.IsNoApix)
                // Mars
                {
                    WriteRegister32(0x21CB0, 0x800);
                    WriteRegister32(0x21CB0, 0x801);
                    uint i;
                    // Polls up to 1000 times at 10 ms, roughly 10 s. i reaches 1000 only if no
                    // break happened; a lock seen on the last try leaves i at 999.
                    for (i = 0; i < 1000; i++)
                    {
                        Thread.Sleep(10);
                        if ((ReadRegister32(0x21CBC) & 0x1) == 1)
                        {
                            break;
                        }
                    }

                    if (i == 1000)
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE, $"DUT{_parms.DutId}: PLL did not lock !");
                    }
                }
                else
                // Soy or Soy2 or SC17
                {

                    WriteRegister32(0x21C0C, 0x82000000);
                    WriteRegister32(0x21C00, 0x00);
                    WriteRegister32(0x21C00, 0x01);
                    uint i;
                    for (i = 0; i < 1000; i++)
                    {
                        Thread.Sleep(10);
                        if ((ReadRegister32(0x21C04) & 0x1) == 1)
                        {
                            break;
                        }
                    }

                    if (i == 1000)
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE, $"DUT{_parms.DutId}: PLL did not lock !");
                    }
                }
                WriteRegister32(0x21C24, 0x00000017);
                WriteRegister32(0x21C64, 0x00);
                WriteRegister32(0x21C58, 0x800012C0);
                WriteRegister32(0x21C50, 0x00);
                WriteRegister32(0x21C44, 0x80000500);
                WriteRegister32(0x2C210, 0x003F012B);
                WriteRegister32(0x21C3C, 0x00);
                WriteRegister32(0x21C30, 0x80000500);
                WriteRegister32(0x21C8C, 0x00);
                WriteRegister32(0x21C80, 0x80000AB6);
                WriteRegister32(0x408, 0x00117145);
                WriteRegister32(0x400, 0x0C);
                // The two 8-bit writes run only when IsNoApix is false.
                if (!_parms.IsNoApix) //SOY + SC17
                {
                    WriteRegister8(0x191E2, 0x1);
                    WriteRegister8(0x191E2, 0x2);
                }
                Thread.Sleep(10);

                // Reinitializes the SPI interface at SckFrequency once the clock setup above is
                // done.
                _parms.AlgoSpiDesignSc17.InitializeInterface(_parms.SckFrequency);
            }
            WriteRegister32(0x414, 0x00);  // Disable STFA, which is supposed to be disabled by default, but...

            // The main controller is always enabled. The one at 0x2D400 is enabled only when
            // CpuFlashSize is nonzero.
            EnableInternalFlash(Sc17Const.FLASH_CTRL_BASE_ADDRESS);
            if (_parms.CpuFlashSize != 0)
            {
                EnableInternalFlash(0x2D400);
            }

            WriteRegister32(0x2C208, 0x6);
            WriteRegister32(0x2C104, 0x80000000);
            WriteRegister32(0x420, 0x00000100);
        }

        /// <summary>
        /// Each helper raises VERIFY_FAILURE with the register address when the SPI transfer
        /// reports failure, so any failed access aborts Run.
        /// </summary>
        private void WriteRegister32(uint address, uint data)
        {
            var response = _parms.AlgoSpiDesignSc17.WriteData32(address, data);
            if (response.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE, $"DUT{_parms.DutId}: Writing register 0x{address:X8} to 0x{data:X8} failed. {response.ResponseString}.");
            }
        }

        private void WriteRegister8(uint address, byte data)
        {
            var response = _parms.AlgoSpiDesignSc17.WriteData8(address, data);
            if (response.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE, $"DUT{_parms.DutId}: Writing register 0x{address:X8} to 0x{data:X2} failed. {response.ResponseString}.");
            }
        }

        private uint ReadRegister32(uint address)
        {
            uint readValue = 0;
            var response = _parms.AlgoSpiDesignSc17.ReadData32(ref readValue, address);

            if (response.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE,
                    $"DUT{_parms.DutId}: Reading register 0x{address:X8} failed. {response.ResponseString}.");
            }

            return readValue;
        }

        /// <summary>
        /// Masks both sides before comparing. With mask 0xFFFFFFFF every bit must match, so the
        /// 0x00 checks in Run demand the whole register read as zero.
        /// </summary>
        private void ReadAndCompareRegister32(uint address, uint expectedValue, uint valueMask)
        {
            var readValue = ReadRegister32(address);

            if ((readValue & valueMask) != (expectedValue & valueMask))
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE,
                    $"DUT{_parms.DutId}: Register 0x{address:X8} expected 0x{expectedValue:X8}, got 0x{readValue:X8}.");
            }
        }

        /// <summary>
        /// Unlocks the controller when its lock status is nonzero, clears any page-mode bits in the
        /// mode register, and sets the macro-enable bits when they are not all set. It polls for
        /// the ready bits only after it has just set macro enable. The IRQ enable register is
        /// written every time.
        /// </summary>
        private void EnableInternalFlash(uint flashControlBase)
        {

            var lockStatus = ReadRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_LOCKSTATUS_OFFSET);
            Sc17Helper.WriteDebugLine( 
                       $"DUT{_parms.DutId}: ### address=0x{flashControlBase + Sc17Const.REG_FLASH_CTRL_LOCKSTATUS_OFFSET:X8} = {lockStatus:X8} ###");
            if (lockStatus != 0) // if already in reset mode
            {
                // take it out of reset
                WriteRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_LOCKUNLOCK_OFFSET, Sc17Const.FLASH_CTRL_LOCKUNLOCK_UNLOCK_VALUE);
            }

            // make sure there's no reset
            var registerValue = ReadRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_FLASH_MODE_OFFSET);
            if ((registerValue & Sc17Const.FLASH_MODE_PAGEMODE_MASK) != 0x0)
            {
                registerValue = registerValue & ~Sc17Const.FLASH_MODE_PAGEMODE_MASK;
                WriteRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_FLASH_MODE_OFFSET, registerValue);
            }

            registerValue = ReadRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_CONFIG_CTRL_OFFSET);
            // Enable flash
            if ((registerValue & Sc17Const.FLASH_CONFIG_CTRL_MACRO_EN_MASK) != Sc17Const.FLASH_CONFIG_CTRL_MACRO_EN_MASK)
            {
                registerValue = registerValue | Sc17Const.FLASH_CONFIG_CTRL_MACRO_EN_MASK;
                WriteRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_CONFIG_CTRL_OFFSET, registerValue);

                // wait for flash macro to be ready
                uint flashReady = 0;
                uint i;
                // Polls up to 100 times at 10 ms, roughly 1 s. i equals 100 only when the ready
                // bits were never all seen.
                for (i = 0; i < 100; i++)
                {
                    Thread.Sleep(10);
                    flashReady = ReadRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_STATUS_CTRL_OFFSET);
                    if ((flashReady & Sc17Const.FLASH_STATUS_CTRL_RDY_MASK) == Sc17Const.FLASH_STATUS_CTRL_RDY_MASK) break;
                }
                if (i == 100)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE,
                        $"DUT{_parms.DutId}: Flash macro not ready! (0x{flashControlBase + Sc17Const.REG_FLASH_CTRL_STATUS_CTRL_OFFSET:X8} = 0x{flashReady:X8})");
                }
            }

            WriteRegister32(flashControlBase + Sc17Const.REG_FLASH_CTRL_IRQ_ENABLE_OFFSET, 0x73);
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
