/*
 * Checks the chip identity over SPI. Run reads the chip ID register, rejects any value whose
 * family bits differ from SC17_FAMILY_ID, and stores the accepted ID in the shared device data.
 * When the configured ChipId is nonzero, it then compares the stored ID against ChipId under
 * CHIP_ID_MASK. Each failure ends Run with a ViperException.
 */
using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using AlgoSpiDesignSoySc17;
using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;

namespace AlgoSoySc17
{
    [Serializable]
    public class AlgoSc17IdCheck : IRun
    {
        private readonly Sc17Parms _parms;
        private readonly AlgoSc17Data _deviceData;
        private readonly IAlgoFpgaApi _fpgaApi;

        /// <summary>
        /// Starts as _parms.DevId from the constructor. Setting 0 skips only the final comparison;
        /// the family check in Run still runs.
        /// </summary>
        [Configurable("Expected CHIP_ID value", ConfigurationAccess.Calibration, "Enter the expected CHIPID[31:0] including the reserved bits field. Entering 0 turns ID Check off.",
            ConfigurationPresentation.Integer)]
        public uint ChipId { get; set; }

        public AlgoSc17IdCheck(IAlgoFpgaApi api, Sc17Parms parameter, AlgoSc17Data deviceData)
        {
            _fpgaApi = api;
            _parms = parameter;
            _deviceData = deviceData;
            ChipId = _parms.DevId;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private bool _enabled = true;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public bool Optional { get { return false; } }
        public string Name { get { return "ID Check"; } }
        public bool ModifiesDevice { get { return false; } }
        public bool RunSerial { get { return false; } }

        public void Run()
        {
            uint idValue = 0;
            var response = _parms.AlgoSpiDesignSc17.ReadData32(ref idValue, Sc17Const.GC_CHIP_ID);
            if (response.Fail)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE,
                                         $"DUT{_parms.DutId}: Reading CHIPID register failed. {response.ResponseString}.");
            }

            // Checked before storing, so _deviceData.DevId is updated only with an ID from the
            // expected family.
            if ((idValue & Sc17Const.SC17_FAMILY_ID_MASK) != Sc17Const.SC17_FAMILY_ID)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.VERIFY_FAILURE,
                                         $"DUT{_parms.DutId}: Chip ID value 0x{idValue:X8} unknown.");
            }
            else
            {
                _deviceData.DevId = idValue;
            }

            // Only bits inside CHIP_ID_MASK are compared, so the two values may differ elsewhere.
            // The message prints both full 32-bit values.
            if (ChipId != 0 &&
                ((_deviceData.DevId & Sc17Const.CHIP_ID_MASK) != (ChipId & Sc17Const.CHIP_ID_MASK)))
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.CHIPID_ERROR,
                    $"DUT{_parms.DutId}: CHIP ID error. Expected=0x{ChipId:X8} <-> Actual:0x{_deviceData.DevId:X8}.");
            }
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

        public byte[] PutData( byte[] dat)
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


    }
}
