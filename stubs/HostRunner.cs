// STAND-IN for the programmer host's job execution: runs one job of a driver the way the host does,
// with one data file per enabled region index, and prints each step.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoBase;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Host
{
	/// <summary>
	/// Validates the driver, builds its queue from the region-file indexes in ascending order,
	/// powers up, runs each queued step, and powers down in a finally block even when a step
	/// throws. A step that carries an operation, or an EraseByPartition step (which falls back to
	/// the driver's erase operation), simply runs. Data steps go region by region: they feed a
	/// region's file or a blank pattern tiled from RepeatData, or read the region into Backup or
	/// its file. Data moves in chunks of whole slices, at most BufferSize bytes each, padded with
	/// the blank byte.
	/// </summary>
	public class HostRunner
	{
		private readonly BaseAlgo _driver;
		private readonly IDictionary<int, string> _regionFiles;

		public HostRunner(BaseAlgo driver, IDictionary<int, string> regionFiles)
		{
			_driver = driver;
			_regionFiles = regionFiles;
		}

		/// <summary>What CheckAndBackup read, by region index.</summary>
		public Dictionary<int, byte[]> Backup { get; } = new Dictionary<int, byte[]>();

		public void Run(ExecutionFlowType flow)
		{
			var errors = new Collection<DriverValidationError>();
			if (!_driver.Validate(ref errors))
			{
				throw new ViperException(ErrorCodes.InvalidInput, "The driver did not validate.");
			}

			var queue = ((IDriverOperationQueue)_driver).ConstructOperationQueue(flow, _regionFiles.Keys.OrderBy(i => i).ToArray());
			Step("Power up", _driver.PowerUp);
			try
			{
				foreach (var operation in queue)
				{
					Execute(operation);
				}
			}
			finally
			{
				Step("Power down", _driver.PowerDown);
			}
		}

		private static void Step(string type, IRun operation)
		{
			Console.WriteLine($"> {type}: {operation.Name}");
			operation.Run();
		}

		private void Execute(DriverOperation operation)
		{
			if (operation.Type == DriverOperationType.EraseByPartition || operation.Operation != null)
			{
				Step(operation.Type.ToString(), operation.Operation ?? _driver.EraseOperation);
				return;
			}
			var regions = operation.Regions.ToDictionary(i => i, i => _driver.MemoryRegions[i]);
			Console.WriteLine($"> {operation.Type}: {string.Join(", ", regions.Values.Select(r => r.Name))}");

			foreach (var (index, region) in regions)
			{
				switch (operation.Type)
				{
					case DriverOperationType.Program:
					case DriverOperationType.ProgramAdvanced:
					case DriverOperationType.Verify:
					case DriverOperationType.VerifyAdvanced:
						var program = operation.Type == DriverOperationType.Program || operation.Type == DriverOperationType.ProgramAdvanced;
						Feed(region.Operations.OfType<IConsumeDataV3>().First(o => o.ModifiesDevice == program), region,
							File.ReadAllBytes(_regionFiles[index]));
						break;
					case DriverOperationType.BlankCheck:
						var blankCheck = region.BlankCheckOperation[0];
						var pattern = new byte[region.SliceCount * region.SliceSizeBytes];
						for (var i = 0; i < pattern.Length; i++)
						{
							pattern[i] = blankCheck.RepeatData[i % blankCheck.RepeatData.Length];
						}
						Feed(blankCheck, region, pattern);
						break;
					case DriverOperationType.CheckAndBackup:
						Backup[index] = Read(region);
						break;
					case DriverOperationType.Custom:
						File.WriteAllBytes(_regionFiles[index], Read(region));
						break;
				}
			}
		}

		/// <summary>The programmer's data buffer: a range goes through it in chunks of this many bytes.</summary>
		public const int BufferSize = 0x8000;

		/// <summary>
		/// Streams data to a consuming operation: the data, padded with the blank byte to whole
		/// slices, goes through the programmer's data buffer one multi-slice chunk at a time.
		/// </summary>
		private void Feed(IConsumeDataV3 operation, MemoryRegionV4 region, byte[] data)
		{
			var slices = (data.Length + region.SliceSizeBytes - 1) / region.SliceSizeBytes;
			var buffer = Enumerable.Repeat(region.BlankState, (int)(slices * region.SliceSizeBytes)).ToArray();
			data.CopyTo(buffer, 0);

			operation.BeginRange(region, 0);
			foreach (var slice in Chunks(region, slices, buffer))
			{
				_driver.FpgaApiMb3V03.DataBuffer = slice.Data;
				operation.BeginWrite(slice);
				operation.EndWrite(slice);
			}
			operation.EndRange(Array.Empty<int>());
		}

		private static byte[] Read(MemoryRegionV4 region)
		{
			var operation = region.Operations.OfType<IProduceDataV3>().First();
			var data = new byte[region.SliceCount * region.SliceSizeBytes];
			operation.BeginRange(region, 0);
			foreach (var slice in Chunks(region, region.SliceCount, data))
			{
				operation.Read(slice);
				slice.Data.CopyTo(data, slice.SliceOffset * region.SliceSizeBytes);
			}
			operation.EndRange(Array.Empty<int>());
			return data;
		}

		/// <summary>The slices of a range, as copies of their part of data, at most a buffer each.</summary>
		private static IEnumerable<MultiSlice> Chunks(MemoryRegionV4 region, long slices, byte[] data)
		{
			var perChunk = Math.Max(1, BufferSize / region.SliceSizeBytes);
			for (long first = 0; first < slices; first += perChunk)
			{
				var count = Math.Min(perChunk, slices - first);
				yield return new MultiSlice(first, count,
					data.AsSpan((int)(first * region.SliceSizeBytes), (int)(count * region.SliceSizeBytes)).ToArray());
			}
		}

		private class MultiSlice : IMultiSlice
		{
			public MultiSlice(long sliceOffset, long numberOfSlices, byte[] data)
			{
				SliceOffset = sliceOffset;
				NumberOfSlices = numberOfSlices;
				Data = data;
			}

			public long SliceOffset { get; }
			public long NumberOfSlices { get; }
			public long Length => Data.Length;
			public byte[] Data { get; }
		}
	}
}
