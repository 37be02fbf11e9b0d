using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;
using static AlgoSoySc17.Tests.Bench;

namespace AlgoSoySc17.Tests
{
	public class AlgoSc17Custom1Tests
	{
		private static AlgoSc17Custom1 Custom1(Bench bench, JobProgVerifyProcess job) => bench.Driver<AlgoSc17Custom1>(job);

		[Fact]
		public void ProductionProgramWritesTheCpuImageToBothPartitions()
		{
			using var bench = new Bench();
			// An older image: the erase must clear the flash the CPU region programs.
			bench.Run(Custom1(bench, JobProgVerifyProcess.EraseProgramAndVerify), ExecutionFlowType.Production, (0, Bench.Data(5000, 4)));
			// Fills CmdSeq 0x2000..0x2FFF, which lies past the 3000-byte cmdSeq image, so the last
			// assert can only pass if the erase reaches beyond the programmed bytes.
			Bench.Data(0x1000, 3).CopyTo(bench.Chip.Store(CmdSeq), 0x2000);
			var cpu = Bench.Data(5000, 1);
			var cmdSeq = Bench.Data(3000, 2);

			bench.Run(Custom1(bench, JobProgVerifyProcess.EraseProgramAndVerify), ExecutionFlowType.Production, (0, cpu), (1, cmdSeq));

			Assert.Equal(cpu, bench.Flash(Cpu, 0, cpu.Length));
			// 0x20000 is half of the 0x40000 flash store, where the second copy of the CPU image
			// goes.
			Assert.Equal(cpu, bench.Flash(Cpu, 0x20000, cpu.Length));
			Assert.Equal(cmdSeq, bench.Flash(CmdSeq, 0, cmdSeq.Length));
			Assert.All(bench.Flash(CmdSeq, 0x2000, 0x1000), b => Assert.Equal(0xFF, b));
		}

		[Fact]
		public void CpuImageLargerThanAPartitionFailsToProgram()
		{
			using var bench = new Bench();

			// 0x20001 bytes is one byte more than the 0x20000 partition, so programming fails with
			// DUT_PROGRAM_ERROR.
			var e = Assert.Throws<ViperException>(() => bench.Run(Custom1(bench, JobProgVerifyProcess.EraseProgramAndVerify),
				ExecutionFlowType.Production, (0, Bench.Data(0x20001))));

			Assert.Equal(ErrorCodes.DUT_PROGRAM_ERROR, e.ErrorCode);
		}

		/// <summary>
		/// Expected steps are the DriverOperationType names of the queue joined by spaces. With the
		/// Verify job, region 0 gets Verify twice (once per copy) and region 1 once. Skip leaves
		/// only the region 1 data steps. The Memory flow queues nothing for this driver.
		/// </summary>
		[Theory]
		[InlineData(ExecutionFlowType.Production, JobProgVerifyProcess.EraseProgramAndVerify, JobBceProcessErase.Imply, new[] { 0, 1 },
			"RegionOperation Operation Program Verify Operation Program Verify Program Verify")]
		[InlineData(ExecutionFlowType.Production, JobProgVerifyProcess.EraseProgramAndVerify, JobBceProcessErase.Skip, new[] { 1 },
			"Program Verify")]
		[InlineData(ExecutionFlowType.Production, JobProgVerifyProcess.Verify, JobBceProcessErase.Imply, new[] { 0 },
			"Operation Verify Operation Verify")]
		[InlineData(ExecutionFlowType.Production, JobProgVerifyProcess.Verify, JobBceProcessErase.Imply, new[] { 1 }, "Verify")]
		[InlineData(ExecutionFlowType.Memory, JobProgVerifyProcess.EraseProgramAndVerify, JobBceProcessErase.Imply, new[] { 0 }, "")]
		public void QueueFollowsFlowJobAndEraseSelection(ExecutionFlowType flow, JobProgVerifyProcess job, JobBceProcessErase bce,
			int[] regions, string steps)
		{
			var driver = new AlgoSc17Custom1 { FpgaApi = new VhdlMB3_V03Api(), JobProcessEnum = job, JobBceProcessEnum = bce };
			Assert.Equal(steps, Bench.QueuedSteps(driver, flow, regions));
		}

		[Fact]
		public void ProductionVerifyChecksBothCpuCopies()
		{
			using var bench = new Bench();
			var cpu = Bench.Data(5000);
			// Only the first copy is written, so verify fails on the second and the message names
			// its start, 0x20000. Once that copy is written too, the same run passes without
			// throwing.
			cpu.CopyTo(bench.Chip.Store(Cpu), 0);

			var e = Assert.Throws<ViperException>(() =>
				bench.Run(Custom1(bench, JobProgVerifyProcess.Verify), ExecutionFlowType.Production, (0, cpu)));
			Assert.Equal(ErrorCodes.DUT_VERIFY_ERROR, e.ErrorCode);
			Assert.Contains("0x20000-", e.Message);

			cpu.CopyTo(bench.Chip.Store(Cpu), 0x20000);
			bench.Run(Custom1(bench, JobProgVerifyProcess.Verify), ExecutionFlowType.Production, (0, cpu));
		}

		[Fact]
		public void PerRegionReadsTheRegionIntoItsFile()
		{
			using var bench = new Bench();
			// A full 0x40000-byte image means the file must hold the whole CPU store.
			var cpu = Bench.Data(0x40000);
			cpu.CopyTo(bench.Chip.Store(Cpu), 0);

			bench.Run(Custom1(bench, JobProgVerifyProcess.Verify), ExecutionFlowType.PerRegion, (0, Array.Empty<byte>()));

			Assert.Equal(cpu, File.ReadAllBytes(bench.RegionFile(0)));
			// Without a region 0 entry, PerRegion has no file to read into and fails with
			// InvalidInput.
			var e = Assert.Throws<ViperException>(() => bench.Run(Custom1(bench, JobProgVerifyProcess.Verify), ExecutionFlowType.PerRegion));
			Assert.Equal(ErrorCodes.InvalidInput, e.ErrorCode);
		}
	}
}
