/*
 * Fixed numbers used by the SC17 operations: SCK frequencies, the erased byte value, sizes, ID
 * masks, register addresses, offsets and bit masks.
 */
namespace AlgoSoySc17
{
	/// <summary>
	/// Static class that stores constant SPI defined commands.
	/// </summary>
	public static class Sc17Const
	{
		public const uint SCK_INIT_FREQ_1MHZ = 1000000;
		public const uint SCK_INIT_FREQ_2MHZ = 2000000;

		public const byte FLASH_BLANK_BYTE = 0xFF;

		public const uint FLASH_PAGE_SIZE = 0x00000008;
		/// <summary>
		/// 4096 bytes. Init passes it as SectorSize, giving 64 sectors for 0x40000 of CPU flash and
		/// 48 for 0x30000 of CMDSEQ flash.
		/// </summary>
		public const uint FLASH_SECT_SIZE = 0x00001000;

		public const uint SC17_FAMILY_ID = 0x1700_0000;
		/// <summary>
		/// Keeps only the top byte. For example 0x1721B070 &amp; 0xFF000000 = 0x17000000, which
		/// equals SC17_FAMILY_ID.
		/// </summary>
		public const uint SC17_FAMILY_ID_MASK = 0xFF00_0000;

		/// <summary>
		/// Clears the lowest four bits of a 32-bit value.
		/// </summary>
		public const uint CHIP_ID_MASK = 0xFFFF_FFF0;

		public const uint GC_CHIP_ID = 0x00000000;
		public const uint GC_CHIP_CFG = 0x00000004;
		public const uint GC_LOCKUNLOCK_UNLOCK_VALUE = 0x1234_BEEF;

		public const uint GC_OSCWD_LOCKUNLOCK_UNLOCK_VALUE = 0x05C0_BEEF;

		public const uint FLASH_CTRL_BASE_ADDRESS = 0x2D000;
		public const uint CPU_FLASH_CTRL_BASE_ADDRESS = 0x2D600;

		public const uint REG_FLASH_CTRL_LOCKUNLOCK_OFFSET = 0x00000000;
		public const uint REG_FLASH_CTRL_LOCKSTATUS_OFFSET = 0x00000004;
		public const uint REG_FLASH_CTRL_FLASH_MODE_OFFSET = 0x00000008;
		public const uint REG_FLASH_CTRL_CONFIG_CTRL_OFFSET = 0x0000000C;
		public const uint REG_FLASH_CTRL_STATUS_CTRL_OFFSET = 0x00000010;
		public const uint REG_FLASH_CTRL_FLASH_ENABLE_OFFSET = 0x00000014;
		public const uint REG_FLASH_CTRL_IRQ_ENABLE_OFFSET = 0x0000002C;

		public const uint FLASH_CTRL_LOCKUNLOCK_UNLOCK_VALUE = 0xCF61_F1A5;
		public const uint FLASH_ENABLE_WRITE = 0x00000002;
		public const uint FLASH_ENABLE_SERASE = 0x00000004;
		public const uint FLASH_ENABLE_BOOT_PROTECT = 0x00000010;
		public const uint FLASH_MODE_PAGEMODE_MASK = 0x00000001;

		public const uint FLASH_CONFIG_CTRL_MACRO_EN_MASK = 0x00000001;

		/// <summary>
		/// Tests bits 31 and 0 together.
		/// </summary>
		public const uint FLASH_STATUS_CTRL_RDY_MASK = 0x80000001;

		public const uint REG_CMDSEQ_STATUS_ADDRESS = 0x2C204;

		public const uint CMDSEQ_STATUS_ERROR0_MASK = 0x02000000;
		public const uint CMDSEQ_STATUS_IDLE_MASK = 0x00000001;


	}
}
