/*
 * Powers the target up. It releases MicroBlaze control, drives a fixed set of EX pins low, raises
 * VCC to VddVoltage and then VIO to VioVoltage, and waits 10 ms. The voltages default to 1.26 V
 * and 3.3 V and can be changed before Run. The remaining IRun members return false or null.
 */
using System;
using System.Threading;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSoySc17
{
	[Serializable]
	public class AlgoSc17PowerUpOperation : IRun
	{
		private readonly VhdlMB3_V03Api _fpgaApi;

		private bool _enabled = true;

		/// <summary>
		/// Passed to VioPowerUp, and read only when Run is called.
		/// </summary>
		public float VioVoltage { get; set; }

		/// <summary>
		/// Passed to VccPowerUp, and read only when Run is called.
		/// </summary>
		public float VddVoltage { get; set; }

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public AlgoSc17PowerUpOperation(VhdlMB3_V03Api fpgaApi)
		{
			this._fpgaApi = fpgaApi;
			this.VioVoltage = 3.3f;
			this.VddVoltage = 1.26f;
		}

		#region Implementation of IOperation

		public bool Optional => false;

		public bool Enabled
		{
			get => _enabled;
			set => _enabled = value;
		}

		public string Name => "MCU Power Up";

		public bool ModifiesDevice => false;

		public bool RunSerial => false;

		public void Run()
		{
			this._fpgaApi.MBControl(MBControlE.Release, true);

			// All pins are set low before the rails come up. EX7 and EX10 are not in this list.
			this._fpgaApi.SetPin("EX1", false);
			this._fpgaApi.SetPin("EX2", false);
			this._fpgaApi.SetPin("EX3", false);
			this._fpgaApi.SetPin("EX4", false);
			this._fpgaApi.SetPin("EX5", false);
			this._fpgaApi.SetPin("EX6", false);
			this._fpgaApi.SetPin("EX8", false);
			this._fpgaApi.SetPin("EX9", false);
			this._fpgaApi.SetPin("EX11", false);
			this._fpgaApi.SetPin("EX12", false);
			this._fpgaApi.SetPin("EX13", false);
			this._fpgaApi.SetPin("EX14", false);
			this._fpgaApi.SetPin("EX15", false);
			this._fpgaApi.SetPin("EX16", false);
			this._fpgaApi.SetPin("EX17", false);
			this._fpgaApi.SetPin("EX18", false);

			// VCC is raised before VIO, the reverse of the power-down order.
			_fpgaApi.VccPowerUp(VddVoltage);
			_fpgaApi.VioPowerUp(VioVoltage);
			Thread.Sleep(10);
		}

		#endregion

		public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			return false;
		}

		public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
