using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using ViperExceptions;
using Xunit;
using static AlgoSoySc17.Tests.Bench;

namespace AlgoSoySc17.Tests
{
	public class AlgoSc17Tests
	{
		private static AlgoSc17 Sc17(Bench bench, JobProgVerifyProcess job) => bench.Driver<AlgoSc17>(job);

		[Fact]
		public void ProgramBacksUpErasesAndWritesBothRegions()
		{
			using var bench = new Bench();
			// The host streams a range in chunks of HostRunner.BufferSize bytes.
			var old = Bench.Data(0x3000, 7);
			// The old data at 0x15000..0x17FFF lies past the 0x9000-byte CPU image, so the asserts
			// show that the backup captured it before the erase cleared it to 0xFF.
			old.CopyTo(bench.Chip.Store(Cpu), 0x15000);
			var cpu = Bench.Data(0x9000, 1);
			var cmdSeq = Bench.Data(3000, 2);

			bench.Run(Sc17(bench, JobProgVerifyProcess.Erase_Program_Verify), ExecutionFlowType.Region, (0, cpu), (1, cmdSeq));

			Assert.Equal(old, bench.Runner.Backup[0].AsSpan(0x15000, 0x3000).ToArray());
			Assert.Equal(cpu, bench.Flash(Cpu, 0, cpu.Length));
			Assert.All(bench.Flash(Cpu, 0x15000, 0x3000), b => Assert.Equal(0xFF, b));
			Assert.Equal(cmdSeq, bench.Flash(CmdSeq, 0, cmdSeq.Length));
		}

		/// <summary>
		/// The ByPass selection drops CheckAndBackup. Erase alone drops BlankCheck, and BlankCheck
		/// alone drops the erase. With no regions only the pre-region steps remain. Program_Verify
		/// queues no backup or erase step at all, so with no regions its queue is empty.
		/// </summary>
		[Theory]
		[InlineData(JobProgVerifyProcess.Erase_Program_Verify, JobBceProcess.EraseBlankCheckProgramVerify, 2,
			"CheckAndBackup RunSingleOperation BlankCheck ProgramAdvanced VerifyAdvanced")]
		[InlineData(JobProgVerifyProcess.Erase_Program_Verify, JobBceProcess.EraseBlankCheckProgramVerify_ByPass, 2,
			"RunSingleOperation BlankCheck ProgramAdvanced VerifyAdvanced")]
		[InlineData(JobProgVerifyProcess.Erase_Program_Verify, JobBceProcess.Erase, 2, "RunSingleOperation ProgramAdvanced VerifyAdvanced")]
		[InlineData(JobProgVerifyProcess.Erase_Program_Verify, JobBceProcess.BlankCheck, 2, "BlankCheck ProgramAdvanced VerifyAdvanced")]
		[InlineData(JobProgVerifyProcess.Erase_Program_Verify, JobBceProcess.EraseBlankCheckProgramVerify, 0,
			"CheckAndBackup RunSingleOperation BlankCheck")]
		[InlineData(JobProgVerifyProcess.Program_Verify, JobBceProcess.Erase, 2, "ProgramAdvanced VerifyAdvanced")]
		[InlineData(JobProgVerifyProcess.Program_Verify, JobBceProcess.Erase, 0, "")]
		public void RegionQueueFollowsJobAndEraseSelection(JobProgVerifyProcess job, JobBceProcess bce, int regions, string steps)
		{
			var driver = new AlgoSc17 { FpgaApi = new VhdlMB3_V03Api(), JobProcessEnum = job, JobBceProcessEnum = bce };
			Assert.Equal(steps, Bench.QueuedSteps(driver, ExecutionFlowType.Region, Enumerable.Range(0, regions).ToArray()));
		}

		[Fact]
		public void BlankCheckFailsOnAProgrammedRegion()
		{
			using var bench = new Bench();
			// A single cleared byte at 0x100 is enough to make the blank check fail.
			bench.Chip.Store(Cpu)[0x100] = 0;
			var driver = Sc17(bench, JobProgVerifyProcess.Erase_Program_Verify);
			driver.JobBceProcessEnum = JobBceProcess.BlankCheck;

			var e = Assert.Throws<ViperException>(() => bench.Run(driver, ExecutionFlowType.Region, (0, new byte[1])));

			Assert.Equal(ErrorCodes.BLANKCHECK_FAILED, e.ErrorCode);
		}

		[Fact]
		public void ProgramVerifyWritesTheChipAndFailsOnAChangedByte()
		{
			using var bench = new Bench();
			var cpu = Bench.Data(5000);
			bench.Run(Sc17(bench, JobProgVerifyProcess.Program_Verify), ExecutionFlowType.Region, (0, cpu));
			Assert.Equal(cpu, bench.Flash(Cpu, 0, cpu.Length));
			// Running again with the same image passes without an erase, because writing the same
			// bits leaves the stored bytes unchanged.
			bench.Run(Sc17(bench, JobProgVerifyProcess.Program_Verify), ExecutionFlowType.Region, (0, cpu));

			// Without an erase, bits that are 0 on the chip can't be set.
			cpu[4999] = (byte)~cpu[4999];
			var e = Assert.Throws<ViperException>(() =>
				bench.Run(Sc17(bench, JobProgVerifyProcess.Program_Verify), ExecutionFlowType.Region, (0, cpu)));

			Assert.Equal(ErrorCodes.DUT_VERIFY_ERROR, e.ErrorCode);
		}

		[Fact]
		public void MemoryFlowErasesTheChipAndNeedsARegion()
		{
			using var bench = new Bench();
			// The whole CPU store is filled; the Memory flow must leave every byte 0xFF. Run again
			// without any region, the same flow fails with PerUnitAlgoFlowError.
			Bench.Data(0x40000).CopyTo(bench.Chip.Store(Cpu), 0);

			bench.Run(Sc17(bench, JobProgVerifyProcess.Program_Verify), ExecutionFlowType.Memory, (0, new byte[1]));

			Assert.All(bench.Chip.Store(Cpu), b => Assert.Equal(0xFF, b));
			var e = Assert.Throws<ViperException>(() => bench.Run(Sc17(bench, JobProgVerifyProcess.Program_Verify), ExecutionFlowType.Memory));
			Assert.Equal(ErrorCodes.PerUnitAlgoFlowError, e.ErrorCode);
		}

		[Theory]
		[InlineData(true, false)]
		[InlineData(false, true)]
		public void CmdSeqEraseSparesTheSelectedSectors(bool skipFirst, bool skipLast)
		{
			using var bench = new Bench();
			// The first word stays blank: no firmware.
			Array.Fill(bench.Chip.Store(CmdSeq), (byte)0, 4, 0x30000 - 4);
			var driver = Sc17(bench, JobProgVerifyProcess.Program_Verify);
			driver.SkipErasingOfFirstSector = skipFirst;
			driver.SkipErasingOfLastSector = skipLast;

			bench.Run(driver, ExecutionFlowType.Memory, (1, new byte[1]));

			Assert.Equal(skipFirst ? 0 : 0xFF, bench.Chip.Store(CmdSeq)[0xFFF]);
			Assert.Equal(0xFF, bench.Chip.Store(CmdSeq)[0x1000]);
			Assert.Equal(0xFF, bench.Chip.Store(CmdSeq)[0x2EFFF]);
			Assert.Equal(skipLast ? 0 : 0xFF, bench.Chip.Store(CmdSeq)[0x2F000]);
		}

		[Theory]
		[InlineData(true, 0x801u, 0u, 0u)]
		[InlineData(false, 0u, 1u, 2u)]
		public void ClockSetupFollowsTheApixSetting(bool isNoApix, uint marsPll, uint sc17Pll, uint apixByte)
		{
			using var bench = new Bench();
			var driver = Sc17(bench, JobProgVerifyProcess.Program_Verify);
			driver.IsNoApix = isNoApix;

			bench.Run(driver, ExecutionFlowType.Region);

			Assert.Equal(marsPll, bench.Chip.Read(0x21CB0));
			Assert.Equal(sc17Pll, bench.Chip.Read(0x21C00));
			Assert.Equal(apixByte, bench.Chip.Read(0x191E2));
			Assert.Equal(driver.SckFrequency, driver.Sc17Parms.AlgoSpiDesignSc17.SckFrequency);
		}

		[Theory]
		[InlineData(0x1821B070u, 0u, ErrorCodes.VERIFY_FAILURE)]
		[InlineData(0x1721B080u, 0x1721B070u, ErrorCodes.CHIPID_ERROR)]
		[InlineData(0x1721B07Fu, 0x1721B070u, null)]
		[InlineData(0x17AAAAA0u, 0u, null)]
		public void IdCheckNeedsTheFamilyAndTheExpectedId(uint chipId, uint devId, ErrorCodes? error)
		{
			using var bench = new Bench();
			bench.Chip.ChipId = chipId;
			var driver = Sc17(bench, JobProgVerifyProcess.Program_Verify);
			driver.DevId = devId;

			var e = Record.Exception(() => bench.Run(driver, ExecutionFlowType.Region));

			Assert.Equal(error, (e as ViperException)?.ErrorCode);
		}

		[Fact]
		public void ChipWithFirmwareIsInitializedOnlyAfterTheCmdSeqErase()
		{
			using var bench = new Bench();
			// A non-blank first CMDSEQ word makes Boot report firmware present, so the Region run
			// leaves the PLL register at 0. The Memory run on region 1 erases CMDSEQ, and only
			// then does the default clock setup write 0x801.
			Bench.Data(0x1000).CopyTo(bench.Chip.Store(CmdSeq), 0);

			bench.Run(Sc17(bench, JobProgVerifyProcess.Program_Verify), ExecutionFlowType.Region);
			Assert.Equal(0u, bench.Chip.Read(0x21CB0));

			bench.Run(Sc17(bench, JobProgVerifyProcess.Program_Verify), ExecutionFlowType.Memory, (1, new byte[1]));
			Assert.Equal(0x801u, bench.Chip.Read(0x21CB0));
		}

		[Theory]
		[InlineData("algo_read", "ok")]
		[InlineData("algo_lfm", "ok")]
		[InlineData("algo_write", "unknown command")]
		public void PutAnswersItsTwoCommands(string cmd, string answer)
		{
			// No Init is needed for Put: algo_read and algo_lfm answer ok, and anything else
			// answers unknown command.
			Assert.Equal(answer, new AlgoSc17().Put(cmd));
		}

		[Fact]
		public void DeviceInfoReportsTheIdentifiedChipOnce()
		{
			using var bench = new Bench();
			var driver = Sc17(bench, JobProgVerifyProcess.Program_Verify);
			bench.Run(driver, ExecutionFlowType.Region);

			Assert.Equal("0x1721B070", (string)JObject.Parse(driver.CollectDeviceInfo())["DeviceInfo"]["CHIPID"]);
			// The second call reports 0x0, so the identified id is given once and then cleared.
			Assert.Equal("0x0", (string)JObject.Parse(driver.CollectDeviceInfo())["DeviceInfo"]["CHIPID"]);
		}

		[Fact]
		public void ValidateAsksEveryOperationList()
		{
			// Init runs without a Bench or a flow. Validate returns true only when no operation in
			// any list reported an error, and none adds one here.
			var driver = new AlgoSc17Custom1 { FpgaApi = new VhdlMB3_V03Api() };
			driver.Init();
			var errors = new Collection<DriverValidationError>();

			Assert.True(driver.Validate(ref errors));
			Assert.Empty(errors);
		}
	}
}
