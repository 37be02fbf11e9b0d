/*
 * Sets the CPU Flash start offset to 0x20000 by sending a command string to that region's
 * operations 0 and 2 through Sc17Parms.AlgoRef. It is queued before the second CPU Flash pass, so
 * the same image is handled at the second offset. It relies on Init having set AlgoRef and on the
 * region order.
 */
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;

namespace AlgoSoySc17
{
	[Serializable]
	public class AlgoSc17SetCpuPartitionOffset0X20000 : IRun
	{
		private readonly Sc17Parms _parms;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		public AlgoSc17SetCpuPartitionOffset0X20000(Sc17Parms parms)
		{
			this._parms = parms;
		}

		public bool Optional => false;

		public bool Enabled
		{
			get => _enabled;
			set => _enabled = value;
		}

		public string Name => "Set Partition Offset 0x20000";

		public bool ModifiesDevice => false;

		public bool RunSerial => false;

		private bool _enabled = true;

		public void Run()
		{
			// The second pass stays on this offset until another offset operation runs. The Put
			// return values are ignored.
			_parms.AlgoRef.MemoryRegions[(int)RegionNames.CpuFlash].Operations[0].Put("CpuFlashPartitionStart0x20000");
			_parms.AlgoRef.MemoryRegions[(int)RegionNames.CpuFlash].Operations[2].Put("CpuFlashPartitionStart0x20000");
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
	}
}
