using AlgoBase;
using AlgoPhy;
using AlgoSoySc17;
using DataIO.Viper.DriverInterface.Driver;
using Host;

// Console output is captured by some tests.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlgoSoySc17.Tests
{
	/// <summary>
	/// A programmer with a chip in its socket, and a folder for the region files: runs a driver's
	/// job as the host does (DutId 1, Init, then the host runner).
	/// </summary>
	public sealed class Bench : IDisposable
	{
		/// <summary>The control bases of the CPU and CMDSEQ flash controllers, for both drivers.</summary>
		public const uint Cpu = 0x2D400, CmdSeq = 0x2D000;

		private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

		public VhdlMB3_V03Api Api { get; } = new VhdlMB3_V03Api();
		public Sc1721Chip Chip => Api.Chip;
		public HostRunner Runner { get; private set; }

		public T Driver<T>(Enum job) where T : AlgoSc17, new()
		{
			return new T { FpgaApi = Api, DutId = 1, JobProcessEnum = job };
		}

		/// <summary>Init, then the job with one file per given region index.</summary>
		public void Run(AlgoSc17 driver, ExecutionFlowType flow, params (int Index, byte[] Data)[] regions)
		{
			driver.Init();
			foreach (var (index, data) in regions)
			{
				File.WriteAllBytes(RegionFile(index), data);
			}
			Runner = new HostRunner(driver, regions.ToDictionary(r => r.Index, r => RegionFile(r.Index)));
			Runner.Run(flow);
		}

		/// <summary>
		/// Init, then the queue's step types after the four setup operations, which come first.
		/// </summary>
		public static string QueuedSteps(AlgoSc17 driver, ExecutionFlowType flow, int[] regions)
		{
			driver.Init();
			var queue = driver.ConstructOperationQueue(flow, regions);
			Xunit.Assert.Equal(driver.PreRegionOperations, queue.Take(4).Select(o => o.Operation));
			return string.Join(" ", queue.Skip(4).Select(o => o.Type));
		}

		public string RegionFile(int index) => Path.Combine(_folder, $"region{index}.bin");

		public static byte[] Data(int length, int seed = 1)
		{
			var data = new byte[length];
			new Random(seed).NextBytes(data);
			return data;
		}

		public byte[] Flash(uint controlBase, int offset, int length)
		{
			return Chip.Store(controlBase).AsSpan(offset, length).ToArray();
		}

		public void Dispose() => Directory.Delete(_folder, true);
	}
}
