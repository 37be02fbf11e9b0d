// STAND-IN for the device programmer (namespace AlgoPhy): its FPGA API with pins, Vcc/Vio rails,
// the MicroBlaze and its memory, the data buffer the host streams a DMA's bytes into, and the
// SC1721 chip in its socket. No hardware is driven.
using System;
using System.Collections.Generic;
using AlgoSpiDesignSoySc17;
using DataIO.Logger;

namespace AlgoPhy
{
	public enum MBControlE { Release }

	public interface IAlgoFpgaApi
	{
	}

	public class VhdlMB3_V03Api : IAlgoFpgaApi
	{
		private const uint HandshakeAddress = 8188;
		private const uint ConfirmAddress = 8184;

		private readonly Dictionary<string, bool> _pins = new Dictionary<string, bool>();
		private readonly Dictionary<uint, uint> _mbMemory = new Dictionary<uint, uint>();

		public float Vcc { get; private set; }
		public float Vio { get; private set; }
		public bool MicroBlazeRunning { get; private set; }

		/// <summary>The bytes the host streamed for the next DMA.</summary>
		public byte[] DataBuffer { get; set; } = Array.Empty<byte>();

		public Sc1721Chip Chip { get; } = new Sc1721Chip();

		public bool Pin(string pin)
		{
			return _pins.TryGetValue(pin, out var level) && level;
		}

		/// <summary>The chip boots when EX17 releases it from reset while it is powered.</summary>
		public void SetPin(string pin, bool level)
		{
			var releasesReset = pin == "EX17" && level && !Pin(pin);
			_pins[pin] = level;
			if (releasesReset && Vcc > 0 && Vio > 0)
			{
				Chip.Boot();
			}
		}

		public void VccPowerUp(float voltage) => Vcc = voltage;
		public void VioPowerUp(float voltage) => Vio = voltage;
		public void VccPowerDown() => Vcc = 0;
		public void VioPowerDown() => Vio = 0;

		public void MBControl(MBControlE control, bool wait)
		{
			MicroBlazeRunning = false;
		}

		/// <summary>A stopped MicroBlaze answers nothing.</summary>
		public uint MBReadMemory(uint address, bool wait)
		{
			return MicroBlazeRunning && _mbMemory.TryGetValue(address, out var value) ? value : 0;
		}

		public void MBWriteMemory(uint value, uint address, bool wait)
		{
			_mbMemory[address] = value;
			if (MicroBlazeRunning && address == ConfirmAddress && value == 0xF)
			{
				_mbMemory[HandshakeAddress] = 0x6700AA55;
			}
		}

		internal void StartMicroBlaze()
		{
			MicroBlazeRunning = true;
			_mbMemory[HandshakeAddress] = 0x120055AA;
		}

		/// <summary>Why the chip can't be reached now, or null when it can.</summary>
		internal string AccessProblem =>
			!MicroBlazeRunning ? "MicroBlaze is not running"
			: Vcc <= 0 || Vio <= 0 ? "chip has no Vcc/Vio"
			: !Pin("EX17") ? "chip is held in reset (EX17 low)"
			: null;
	}

	public static class MicroBlazeHandler
	{
		/// <summary>Loads the SPI design's byte code into the MicroBlaze and starts it.</summary>
		public static void LoadByteCode(AlgoSpiDesignSc17 design, VhdlMB3_V03Api api)
		{
			api.StartMicroBlaze();
		}
	}

	public static class FpgaDesign
	{
		public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
	}
}
