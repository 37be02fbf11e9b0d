/*
 * Resets and restarts the SC17 through FPGA pins, then sets the SPI interface to its initial
 * clock. It first clears the shared device data, so values from an earlier run don't survive a
 * reboot. The driver runs it as a pre-region step, and the erase step calls it again by its list
 * position.
 */
using System;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using AlgoPhy;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Logger;
using System.Threading;

namespace AlgoSoySc17
{
    [Serializable]
    public class AlgoSc17BootDevice : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public bool Optional => false;
        public bool Enabled { get; set; } = true;

        public string Name => "Boot Device";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        private readonly VhdlMB3_V03Api _fpgaApi;
        private readonly Sc17Parms _parms;
        private readonly AlgoSc17Data _deviceData;

        public AlgoSc17BootDevice(VhdlMB3_V03Api fpgaApi, Sc17Parms parms, AlgoSc17Data deviceData)
        {
            _fpgaApi = fpgaApi;
            _parms = parms;
            _deviceData = deviceData;
        }

        /// <summary>
        /// Waits 1 ms after driving EX17 low, 10 ms after setting the other pins and 50 ms after
        /// the release, before any SPI traffic starts.
        /// </summary>
        public void Run()
        {
            _deviceData.Reset();

            //Issue Hard Reset, sets pin EX17: L
            _fpgaApi.SetPin("EX17", false);

            Thread.Sleep(1);

            //   EX1: H, EX2: L, EX3: L, EX8: H
            _fpgaApi.SetPin("EX1", true);
            _fpgaApi.SetPin("EX2", false);
            _fpgaApi.SetPin("EX3", false);
            _fpgaApi.SetPin("EX8", true);

            Thread.Sleep(10);

            // EX17 goes high only after the other pins have their levels, so those pins are
            // already set when reset ends.
            _fpgaApi.SetPin("EX17", true);

            Thread.Sleep(50);

            //Set SPI clock to determined baudrate before getting next steps
            _parms.AlgoSpiDesignSc17.InitializeInterface(Sc17Const.SCK_INIT_FREQ_2MHZ);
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
