/*
 * Powers the target down. It drives EX17 low, waits 1 ms, releases MicroBlaze control, then
 * switches off VIO before VCC and waits 10 ms. The other IRun members do nothing and return false
 * or null.
 */
using System;
using System.Threading;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSoySc17
{
	[Serializable]
	public class AlgoSc17PowerDownOperation : IRun
	{
		private readonly VhdlMB3_V03Api _fpgaApi;

		private bool _enabled = true;

		public AlgoSc17PowerDownOperation(VhdlMB3_V03Api fpgaApi)
		{
			this._fpgaApi = fpgaApi;
		}

		#region Implementation of IOperation

		public bool Optional => false;

		public bool Enabled
		{
			get => _enabled;
			set => _enabled = value;
		}

		public string Name => "MCU Power Down";

		public bool ModifiesDevice => false;

		public bool RunSerial => false;

		public void Run()
		{
			// EX17 is driven low before either rail is removed.
			this._fpgaApi.SetPin("EX17", false);
			Thread.Sleep(1);
			this._fpgaApi.MBControl(MBControlE.Release, true);

			// VIO goes down before VCC, the reverse of the power-up order.
			this._fpgaApi.VioPowerDown();
			this._fpgaApi.VccPowerDown();
			Thread.Sleep(10);
		}

		#endregion

		/// <summary>
		/// Always reports false and adds no errors.
		/// </summary>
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
