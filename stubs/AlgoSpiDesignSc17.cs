// STAND-IN for the programmer's SPI design library (namespace AlgoSpiDesignSoySc17): register and
// flash access to the chip through the programmer's MicroBlaze. Every access fails while the
// MicroBlaze is not running, the chip has no Vcc/Vio or EX17 holds it in reset.
using AlgoPhy;

namespace AlgoSpiDesignSoySc17
{
	public class SpiDesignResponse
	{
		public SpiDesignResponse(string problem)
		{
			Fail = problem != null;
			ResponseString = problem ?? "OK";
		}

		public bool Fail { get; }
		public string ResponseString { get; }
	}

	public class AlgoSpiDesignSc17
	{
		/// <summary>Code of a flash command the chip could not be reached for.</summary>
		public const uint NoAccess = 0xEE;

		private readonly VhdlMB3_V03Api _api;
		private uint _dmaResult;

		public AlgoSpiDesignSc17(VhdlMB3_V03Api api)
		{
			_api = api;
		}

		public uint SckFrequency { get; private set; }

		private Sc1721Chip Chip => _api.Chip;
		private bool Reachable => _api.AccessProblem == null;

		public void InitializeInterface(uint frequency)
		{
			SckFrequency = frequency;
		}

		public SpiDesignResponse ReadData32(ref uint value, uint address)
		{
			if (Reachable)
			{
				value = Chip.Read(address);
			}
			return new SpiDesignResponse(_api.AccessProblem);
		}

		public SpiDesignResponse WriteData32(uint address, uint data)
		{
			if (Reachable)
			{
				Chip.Write(address, data);
			}
			return new SpiDesignResponse(_api.AccessProblem);
		}

		public SpiDesignResponse WriteData8(uint address, byte data)
		{
			return WriteData32(address, data);
		}

		public uint EraseSector(uint controlBase, uint address)
		{
			return Reachable ? Chip.EraseSector(controlBase, address) : NoAccess;
		}

		/// <summary>Writes the programmer's data buffer to the flash; MbWaitDma gives the result.</summary>
		public void StartWriteFlashDma(uint controlBase, uint address, uint length)
		{
			_dmaResult = Reachable ? Chip.WriteFlash(controlBase, address, _api.DataBuffer, length) : NoAccess;
		}

		/// <summary>Compares the programmer's data buffer with the flash; MbWaitDma gives the result.</summary>
		public void StartVerifyFlashDma(uint controlBase, uint address, uint length)
		{
			_dmaResult = Reachable ? Chip.VerifyFlash(controlBase, address, _api.DataBuffer, length) : NoAccess;
		}

		public uint MbWaitDma()
		{
			var result = Reachable ? _dmaResult : NoAccess;
			_dmaResult = 0;
			return result;
		}

		public uint ReadFlashDma(uint controlBase, uint address, uint count, byte[] data)
		{
			return Reachable ? Chip.ReadFlash(controlBase, address, data, count) : NoAccess;
		}
	}
}
