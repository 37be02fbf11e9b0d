/*
 * Tests driver parts one at a time against a fresh VhdlMB3_V03Api: the power pins and rails, the
 * MicroBlaze startup handshake, register access while the chip is in reset, and the logging
 * helpers. Driver() gives each test its own initialized driver, and Log() captures console output.
 */
using AlgoFoundation;
using AlgoPhy;
using ViperExceptions;
using Xunit;

namespace AlgoSoySc17.Tests
{
	public class PartsTests
	{
		private static (VhdlMB3_V03Api, AlgoSc17) Driver()
		{
			var api = new VhdlMB3_V03Api();
			var driver = new AlgoSc17 { FpgaApi = api };
			driver.Init();
			return (api, driver);
		}

		[Fact]
		public void PowerUpDrivesThePinsLowAndRaisesTheRailsPowerDownDropsThem()
		{
			var (api, driver) = Driver();
			api.SetPin("EX1", true);
			api.SetPin("EX17", true);

			driver.PowerUp.Run();
			Assert.False(api.Pin("EX1") || api.Pin("EX17"));
			Assert.Equal((1.26f, 3.3f), (api.Vcc, api.Vio));

			api.SetPin("EX17", true);
			driver.PowerDown.Run();
			Assert.False(api.Pin("EX17"));
			Assert.Equal((0f, 0f), (api.Vcc, api.Vio));
		}

		[Fact]
		public void MicroBlazeSetupNeedsTheByteCodeToAnswer()
		{
			var (_, driver) = Driver();
			// The first setup operation is the MicroBlaze setup; calling its handshake alone
			// throws, while Run completes.
			var setup = (AlgoSc17SetupMicroblaze)driver.PreRegionOperations[0];

			var e = Assert.Throws<ViperException>(setup.HandshakeWithMbCodeAtStartup);
			Assert.Contains("did not start up", e.Message);

			setup.Run();
		}

		[Fact]
		public void RegisterAccessFailsWhileTheChipIsHeldInReset()
		{
			var (_, driver) = Driver();
			driver.PowerUp.Run();
			// Only the MicroBlaze setup has run, so the third setup operation finds the chip still
			// in reset.
			driver.PreRegionOperations[0].Run();

			var e = Assert.Throws<ViperException>(driver.PreRegionOperations[2].Run);

			Assert.Equal(ErrorCodes.VERIFY_FAILURE, e.ErrorCode);
			Assert.Contains("reset", e.Message);
		}

		[Theory]
		[InlineData(70, false, new[] { 32, 32, 6 })]
		[InlineData(200, true, new[] { 4, 32, 32, 32, 32 })]
		public void BufferIsLoggedAtMost128BytesAnd32ALine(int length, bool headerFirst, int[] bytesPerLine)
		{
			// 70 bytes give lines of 32, 32 and 6; 200 bytes are logged as 128, after a 4-token
			// header line.
			var lines = Log(() => Sc17Helper.WriteBufferToLogFile("", new byte[length], headerFirst));

			Assert.Equal(bytesPerLine, lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length));
		}

		[Fact]
		public void DebugWritersLogTheirTextAndBuffer()
		{
			var lines = Log(() =>
			{
				Sc17Helper.WriteDebugLine("DUT{0}: line", 1);
				Sc17Helper.WriteDebugTextAndBuffer("text", new byte[] { 0xAB, 0x01 });
			});

			Assert.Equal(new[] { "DUT1: line", "text", "AB 01 " }, lines);
		}

		private static string[] Log(Action action)
		{
			var output = new StringWriter();
			// Restoring the previous writer in finally keeps a throwing action from redirecting
			// later output.
			var console = Console.Out;
			Console.SetOut(output);
			try
			{
				action();
			}
			finally
			{
				Console.SetOut(console);
			}
			return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
