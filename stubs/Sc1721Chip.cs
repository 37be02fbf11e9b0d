// STAND-IN for the SC1721 chip in the programmer's socket: a register file with the few rules the
// driver relies on (boot, PLL lock, flash controller ready) and one flash store per flash
// controller, whose programming only clears bits. The socket can be kept in a folder between
// runs, one file per control base.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlgoPhy
{
	public class Sc1721Chip
	{
		public const int FlashStoreSize = 0x40000;
		public const uint SectorSize = 0x1000;
		public const uint CmdSeqControlBase = 0x2D000;

		/// <summary>Codes a flash command gives when it fails.</summary>
		public const uint NotEnabled = 0xE1, OutOfRange = 0xE2, Mismatch = 0xE3;

		public uint ChipId { get; set; } = 0x1721B070;

		/// <summary>Register file: a write stores, a read returns, unwritten reads 0.</summary>
		public Dictionary<uint, uint> Registers { get; } = new Dictionary<uint, uint>();

		public Dictionary<uint, byte[]> Flash { get; } = new Dictionary<uint, byte[]>();

		/// <summary>The flash store behind a control base, blank where never written.</summary>
		public byte[] Store(uint controlBase)
		{
			if (!Flash.TryGetValue(controlBase, out var store))
			{
				store = Enumerable.Repeat((byte)0xFF, FlashStoreSize).ToArray();
				Flash[controlBase] = store;
			}
			return store;
		}

		/// <summary>
		/// Reset released: registers start afresh, CHIPID holds the id, and CMDSEQ status bit 25
		/// tells that the CMDSEQ flash holds no firmware (its first word is blank).
		/// </summary>
		public void Boot()
		{
			Registers.Clear();
			Registers[0x0] = ChipId;
			Registers[0x2C204] = Store(CmdSeqControlBase).Take(4).All(b => b == 0xFF) ? 0x02000000u : 0u;
		}

		public uint Read(uint address)
		{
			return Registers.TryGetValue(address, out var value) ? value : 0;
		}

		public void Write(uint address, uint value)
		{
			Registers[address] = value;
			// PLLs lock once started.
			if (address == 0x21CB0)
			{
				Registers[0x21CBC] = value & 1;
			}
			if (address == 0x21C00)
			{
				Registers[0x21C04] = value & 1;
			}
			// A flash controller (0x2D000..0x2DF00) is ready once its macro is enabled.
			if ((address & ~0xF00u) == CmdSeqControlBase + 0x0C)
			{
				Registers[address + 4] = (value & 1) != 0 ? 0x80000001 : 0;
			}
		}

		private uint FlashEnable(uint controlBase) => Read(controlBase + 0x14);

		private static bool InRange(uint address, uint length) => (ulong)address + length <= FlashStoreSize;

		public uint EraseSector(uint controlBase, uint address)
		{
			if ((FlashEnable(controlBase) & 0x04) == 0) return NotEnabled;
			var start = address & ~(SectorSize - 1);
			if (!InRange(start, SectorSize)) return OutOfRange;
			Array.Fill(Store(controlBase), (byte)0xFF, (int)start, (int)SectorSize);
			return 0;
		}

		public uint WriteFlash(uint controlBase, uint address, byte[] data, uint length)
		{
			if ((FlashEnable(controlBase) & 0x02) == 0) return NotEnabled;
			if (!InRange(address, length) || data.Length < length) return OutOfRange;
			// Programming only clears bits: a bit that is 0 stays 0 until its sector is erased.
			var store = Store(controlBase);
			for (var i = 0; i < length; i++)
			{
				store[address + i] &= data[i];
			}
			return 0;
		}

		public uint VerifyFlash(uint controlBase, uint address, byte[] data, uint length)
		{
			if (!InRange(address, length) || data.Length < length) return OutOfRange;
			var stored = new ReadOnlySpan<byte>(Store(controlBase), (int)address, (int)length);
			return stored.SequenceEqual(new ReadOnlySpan<byte>(data, 0, (int)length)) ? 0 : Mismatch;
		}

		public uint ReadFlash(uint controlBase, uint address, byte[] data, uint count)
		{
			if (!InRange(address, count) || data.Length < count) return OutOfRange;
			Array.Copy(Store(controlBase), address, data, 0, count);
			return 0;
		}

		public void Load(string folder)
		{
			foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, "flash_*.bin") : Array.Empty<string>())
			{
				var controlBase = Convert.ToUInt32(Path.GetFileNameWithoutExtension(file).Substring(6), 16);
				File.ReadAllBytes(file).CopyTo(Store(controlBase), 0);
			}
		}

		public void Save(string folder)
		{
			Directory.CreateDirectory(folder);
			foreach (var (controlBase, store) in Flash)
			{
				File.WriteAllBytes(Path.Combine(folder, $"flash_{controlBase:X5}.bin"), store);
			}
		}
	}
}
