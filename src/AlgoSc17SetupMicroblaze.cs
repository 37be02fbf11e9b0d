using System;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;

namespace AlgoSoySc17
{
	/// <summary>
	/// Loads the MicroBlaze byte code, then handshakes with it. It must run before any operation
	/// that talks to the device through Sc17Parms.AlgoSpiDesignSc17.
	/// </summary>
	[Serializable]
	public class AlgoSc17SetupMicroblaze : IRun
	{
		private readonly VhdlMB3_V03Api _fpgaApi;

		private readonly Sc17Parms _parms;

		private bool _enabled = true;

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public AlgoSc17SetupMicroblaze(VhdlMB3_V03Api fpgaApi, Sc17Parms parms)
		{
			this._fpgaApi = fpgaApi;
			this._parms = parms;
		}

		#region Implementation of IOperation

		public bool Optional => false;

		public bool Enabled
		{
			get => _enabled;
			set => _enabled = value;
		}

		public string Name => "Setup MicroBlaze support";

		public bool ModifiesDevice => false;

		public bool RunSerial => false;

		public void Run()
		{
			// The byte code must be loaded before the handshake, since the handshake polls memory
			// that the loaded code writes.
			MicroBlazeHandler.LoadByteCode(_parms.AlgoSpiDesignSc17, _fpgaApi);

			HandshakeWithMbCodeAtStartup();
		}

		/// <summary>
		/// Performs the handshake between the Algorithm and the microblaze code
		/// </summary>
		public void HandshakeWithMbCodeAtStartup()
		{
			const uint CONFIRM_HANDSHAKE_ADDR = 8188;

			// The value read from 8172 is overwritten by the first poll and is never checked.
			uint retValMB = _fpgaApi.MBReadMemory(8172, false);

			//read if MB code is operational (HS from MB)
			for (int cnt = 0; cnt < 20; ++cnt)
			{
				retValMB = _fpgaApi.MBReadMemory(CONFIRM_HANDSHAKE_ADDR, false);
				if (retValMB == 0x120055AA) //value of magic HS for MB code to confirm 
					break;
			}

			if (retValMB != 0x120055AA)
				throw new ViperExceptions.ViperException(ErrorCodes.InvalidInput, "MB - ByteCode did not start up. Missed 1st HS. ");

			//write confirmation to MB code (inside of algoware)
			_fpgaApi.MBWriteMemory(15, 8184, false); //Write 0xF to 2046*4=8184 to confirm to the MB that the host is connected
			//read if MB code is operational (HS from MB)
			for (int cnt = 0; cnt < 10; ++cnt)
			{
				retValMB = _fpgaApi.MBReadMemory(CONFIRM_HANDSHAKE_ADDR, false);
				if (retValMB == 0x6700AA55) //value for MB code to acknowledge the MB was able to read confirmation address
					break;
			}
			if (retValMB != 0x6700AA55)
				throw new ViperExceptions.ViperException(ErrorCodes.InvalidInput, "MB - ByteCode did not react to 2nd HS. ");

			// 8184 is cleared so that a later handshake does not see a leftover confirmation.
			_fpgaApi.MBWriteMemory(0, 8184, false); //reset the HS address 
			retValMB = _fpgaApi.MBReadMemory(CONFIRM_HANDSHAKE_ADDR, false);

		}

		#endregion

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
	}
}
