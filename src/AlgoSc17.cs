/*
 * Describes a Socionext SC172x programming driver. Its public properties carry the configuration
 * settings, and the constructor fills in the device defaults. Init turns these into one Sc17Parms
 * and one AlgoSc17Data, and every operation object receives those same two instances. Init also
 * registers the power operations, four pre-region steps in a fixed order, the erase step and the
 * CPU and CMDSEQ flash regions. ConstructOperationQueue arranges them into a queue by flow type,
 * job process and enabled regions, and CollectDeviceInfo reports the chip ID from the shared data
 * as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Timers;

using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;
using AlgoFoundation;
using AlgoPhy;
using AlgoBase;
using Newtonsoft.Json;
using AlgoSpiDesignSoySc17;


namespace AlgoSoySc17
{
    [Serializable]
    public class AlgoSc17 : BaseAlgo, IDriverOperationQueue
    {
        #region GUI Parameters

        /// <summary>
        /// Init copies this into Sc17Parms. A value of zero makes Init leave out the CPU flash
        /// region, and the erase step skips the CPU flash unless this is above zero.
        /// </summary>
        [Configurable("CPU Flash Size", ConfigurationAccess.ReadOnly,
    "CPU flash size in bytes")]
        public UInt32 CpuFlashSize { get; set; }

        /// <summary>
        /// The erase step uses this as the exclusive end of the CMDSEQ erase range, less one sector
        /// when the last sector is skipped.
        /// </summary>
        [Configurable("CMDSEQ Flash Size", ConfigurationAccess.ReadOnly,
            "CMDSEQ flash size in bytes")]
        public UInt32 CmdSeqFlashSize { get; set; }

        [Configurable("No APIX", ConfigurationAccess.ReadOnly,
            "No APIX feature - affects clock setup")]
        public bool IsNoApix { get; set; }

        /// <summary>
        /// Passed to the operations through Sc17Parms. The chip ID that CollectDeviceInfo reports
        /// comes from AlgoSc17Data.DevId instead.
        /// </summary>
        [Configurable("Chip ID", ConfigurationAccess.ReadOnly,
            "Chip ID")]
        public UInt32 DevId { get; set; }

        /// <summary>
        /// With this set, the CMDSEQ erase starts one sector size above zero instead of at address
        /// zero, for example at 0x1000 with 4 KiB sectors.
        /// </summary>
        [Configurable("Skip erasing of first sector", ConfigurationAccess.ReadWrite,
            "If enabled, the first sector of the CMDSEQ flash won't be erased.\nSelect it, if your device contains calibration data in the first sector.",
            ConfigurationPresentation.AsCheckbox)]
        public bool SkipErasingOfFirstSector { get; set; }

        /// <summary>
        /// With this set, the CMDSEQ erase ends one sector before CmdSeqFlashSize. With the default
        /// 196608 bytes and 4 KiB sectors, the range ends at 192512 and the top sector is left
        /// untouched.
        /// </summary>
        [Configurable("Skip erasing of last sector", ConfigurationAccess.ReadWrite,
            "If enabled, the last sector of the CMDSEQ flash won't be erased.\nSelect it, if your device contains factory programmed FW in the last sector.",
            ConfigurationPresentation.AsCheckbox)]
        public bool SkipErasingOfLastSector { get; set; }

        #endregion GUI Parameters

        #region Internal Parameters

        /// <summary>
        /// The default of 5000000 is passed on through Sc17Parms, while the boot step sets the SPI
        /// interface to a fixed initial frequency of its own.
        /// </summary>
        public UInt32 SckFrequency { get; set; }

        #endregion Internal Parameters

        #region Flash Regions

        /// <summary>
        /// Assigned in Init and left unset when CpuFlashSize is zero, because that region is not
        /// created then.
        /// </summary>
        [MemoryRegion("SC17 CPU")]
        public MemoryRegionV4 CpuFlash { get; set; }

        /// <summary>
        /// Assigned in Init regardless of the configured sizes.
        /// </summary>
        [MemoryRegion("SC17 CMDSEQ")]
        public MemoryRegionV4 CmdSeqFlash { get; set; }

        #endregion Flash Regions

        /// <summary>
        /// DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so all four
        /// must be assigned before the CalculateDriverId call.
        /// </summary>
        public AlgoSc17()
        {
            FamilyFlag = DriverFamilyFlag.ApixTstDrv;
            ReleaseStatus = DriverReleaseStatus.ProductionWithoutETV;
            Manufacturer = ManufacturerList.Socionext; // Socionext
            Name = "Socionext SC172x support";
            DriverFeature = "Cpu+CmdSeq flash";
            Keywords = "SC172x"; // SC17
            DeviceId = 0xF884;
            MemorySize = "448kByte";
            DevicePackage = "LQFP216";
            AdapterListString = "340144,240144";
            DeviceMenuName = "SC1721BH5-200";
            PartNamesString = "SC1721BH5-200";
            DevId = 0x1721B070;
            SckFrequency = 5000000;
            PageSize = 4096;
            CpuFlashSize = 262144; //256KiByte
            CmdSeqFlashSize = 196608; //192Kibyte
            IsNoApix = true;
            SkipErasingOfFirstSector = false;
            SkipErasingOfLastSector = true; // REQIUIRED TO AVOID ERASING OF FACTORY PROGRAMMED FW.

            AlgoTypeVersion = 1; // Till now all our algos are type version 1. Each driver has to update this counter.

            Version = 3;
            AlgoFlavor = 0; // 0 until modified for a specific ATE

            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            // EX1, EX2, EX3, EX8 and EX17 in this list are the pins that the boot step drives
            // directly.
            PinResourceFilter = new string[]{ "EX1", "EX2", "EX3", "EX4", "EX5", "EX6", "EX8", "EX9", "EX10", "EX11", "EX12", "EX13", "EX14&SKIP", "EX15", "EX16", "EX17", "EX18" };
            IoVoltageLevels = VoltageLevels._DoNotUse;

            JobProcessEnum = JobProgVerifyProcess.Program_Verify;

            AlgoVersioning = new AlgoVersioning("MB_3_V03");

            AlgoPerformance = new AlgoPerformance();

            FootNotes = @"Socionext SC17 graphics controllers support.

Warning:
If your device already has firmware or a startup configuration, this may interfere with the algorithm's default initialization routines.
In this case the programmer will skip the default initialization and try to execute the operation.

    ";
        }

        /// <summary>
        /// Built in Init, and the same instance is passed to every operation and flash region.
        /// </summary>
        public Sc17Parms Sc17Parms { get; set; }
        /// <summary>
        /// One instance is shared by the boot, ID check, initialize and erase steps, and
        /// CollectDeviceInfo reads it and then resets it.
        /// </summary>
        public AlgoSc17Data Sc17Data { get; set; }

        /// <summary>
        /// Needs FpgaApi, DutId and the job settings in place beforehand, because it casts FpgaApi
        /// to VhdlMB3_V03Api and copies these values into Sc17Parms.
        /// </summary>
        public override void Init()
        {
            //create list of valid PartNumber (Parallell to MB4 naming convention)
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            //create list of valid PartNumber (Parallell to MB4 naming convention)
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            //Set Algo paramters class
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            // Captures the configurable properties as they are when Init runs, so later property
            // changes reach the operations only after Init runs again.
            Sc17Parms = new Sc17Parms()
            {
                DutId = DutId,

                JobProcess = Convert.ToInt32(JobProcessEnum),
                JobBceProcess = Convert.ToInt32(JobBceProcessEnum),
                IsDebug = false,

                DevId = DevId,
                SckFrequency = SckFrequency,
                PageSize = (UInt32)PageSize,
                SectorSize = Sc17Const.FLASH_SECT_SIZE,
                CpuFlashSize = CpuFlashSize,
                CmdSeqFlashSize = CmdSeqFlashSize,
                IsNoApix = IsNoApix,
                SkipErasingOfFirstSector = SkipErasingOfFirstSector,
                SkipErasingOfLastSector = SkipErasingOfLastSector,

                AlgoSpiDesignSc17 = new AlgoSpiDesignSoySc17.AlgoSpiDesignSc17(FpgaApiMb3V03),
                AlgoRef = this
            };

            // Init links the data object to this driver and clears DevId and HasFw before any
            // operation runs.
            Sc17Data = new AlgoSc17Data();
            Sc17Data.Init(this);

            //Create Algo designated Power Up / Power Down Operations
            PowerUp = new AlgoSc17PowerUpOperation(FpgaApiMb3V03);
            PowerDown = new AlgoSc17PowerDownOperation(FpgaApiMb3V03);

            //Create Pre(Init) Region Operations
            PreRegionOperations.Add(new AlgoSc17SetupMicroblaze(FpgaApiMb3V03, Sc17Parms));
            // Order matters here: AlgoSc17Erase reruns entries 1 and 3 of this list by index, so
            // entry 1 must stay the boot step and entry 3 the initialize step.
            PreRegionOperations.Add(new AlgoSc17BootDevice(FpgaApiMb3V03, Sc17Parms, Sc17Data));
            PreRegionOperations.Add(new AlgoSc17IdCheck(FpgaApiMb3V03, Sc17Parms, Sc17Data));
            PreRegionOperations.Add(new AlgoSc17InitializeDevice(FpgaApiMb3V03, Sc17Parms, Sc17Data));

            // Create Erase Operation
            EraseOperation = new AlgoSc17Erase(FpgaApiMb3V03, Sc17Parms, Sc17Data);

            // One empty dictionary is handed to both flash regions as their erase properties.
            var eraseProperties = new Dictionary<string, string>();

            //*******************************************
            // Device memory regions
            //*******************************************
            if (CpuFlashSize != 0)
            {
                // The CPU region uses 0x2D400 as its control base, the same base the erase step
                // uses for the CPU flash, and covers offsets 0 up to CpuFlashSize.
                CpuFlash = new AlgoSc17Flash("CPU Flash",
                    0x2D400,
                    0,
                    CpuFlashSize,
                    Sc17Const.FLASH_BLANK_BYTE,
                    eraseProperties,
                    FpgaApiMb3V03,
                    Sc17Parms,
                    0);

                MemoryRegions.Add(CpuFlash);
            }

            // The CMDSEQ region is always created, using the same flash controller base address
            // that the erase step uses for CMDSEQ.
            CmdSeqFlash = new AlgoSc17Flash("CMDSEQ Flash",
                Sc17Const.FLASH_CTRL_BASE_ADDRESS,
                0,
                CmdSeqFlashSize,
                Sc17Const.FLASH_BLANK_BYTE,
                eraseProperties,
                FpgaApiMb3V03,
                Sc17Parms,
                0);

            MemoryRegions.Add(CmdSeqFlash);
        }

        /// <summary>
        /// Enabled pre-region steps come first. A Region flow then adds job-dependent erase, blank
        /// check, program and verify steps and the enabled post-region steps, while a Memory flow
        /// adds a single erase by partition.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operations = new Queue<DriverOperation>();
            // JobProcessEnum, and JobBceProcessEnum below, are compared as integers against the
            // enum values.
            int jobProcess = Convert.ToInt32(JobProcessEnum);

            // 1  Add Setup Operations
            foreach (var operation in PreRegionOperations)
            {
                if (operation.Enabled)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.PreRegionOperation, operation));
                }
            }

            if (type == ExecutionFlowType.Region) // Operations of type "Region"
            {
                // For Erase_Program_Verify, the BCE setting picks the steps.
                // EraseBlankCheckProgramVerify queues check-and-backup, erase and blank check, and
                // the _ByPass variant drops only the check-and-backup. Erase queues only the
                // erase, and BlankCheck only the blank check, each still followed by program and
                // verify when regions are enabled.
                if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.Erase_Program_Verify))
                {
                    int jobBceProcess = Convert.ToInt32(JobBceProcessEnum);

                    if (jobBceProcess == Convert.ToInt32(JobBceProcess.EraseBlankCheckProgramVerify))
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.CheckAndBackup, null, enabledRegions));
                    }
                    if (jobBceProcess == Convert.ToInt32(JobBceProcess.EraseBlankCheckProgramVerify) || jobBceProcess == Convert.ToInt32(JobBceProcess.EraseBlankCheckProgramVerify_ByPass) ||
                        jobBceProcess == Convert.ToInt32(JobBceProcess.Erase))
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.RunSingleOperation, EraseOperation, null));
                    }
                    if (jobBceProcess == Convert.ToInt32(JobBceProcess.EraseBlankCheckProgramVerify) || jobBceProcess == Convert.ToInt32(JobBceProcess.EraseBlankCheckProgramVerify_ByPass) ||
                        jobBceProcess == Convert.ToInt32(JobBceProcess.BlankCheck))
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                    }
                    // Program and verify need at least one enabled region, so with none the queue
                    // ends after the erase or blank check.
                    if (enabledRegions != null && enabledRegions.Length != 0)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.ProgramAdvanced, null, enabledRegions));
                        operations.Enqueue(new DriverOperation(DriverOperationType.VerifyAdvanced, null, enabledRegions));
                    }
                }
                // The Program_Verify job, the default set in the constructor, queues program and
                // verify without an erase.
                if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.Program_Verify))
                {
                    if (enabledRegions != null && enabledRegions.Length != 0)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.ProgramAdvanced, null, enabledRegions));
                        operations.Enqueue(new DriverOperation(DriverOperationType.VerifyAdvanced, null, enabledRegions));
                    }
                }
                // 3  Add Post Operations
                foreach (var operation in PostRegionOperations)
                {
                    if (operation.Enabled)
                    {
                        operations.Enqueue(new DriverOperation(DriverOperationType.PreRegionOperation, operation));
                    }
                }
            }

            // A Memory flow requires at least one enabled partition and queues no post-region
            // steps after the pre-region ones.
            if (type == ExecutionFlowType.Memory)
            {
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.EraseByPartition, null, enabledRegions));
                }
                else
                {
                    // A null array and an empty array are both rejected here.
                    throw new ViperException(ErrorCodes.PerUnitAlgoFlowError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            return operations;
        }

        /// <summary>
        /// Delegates to the base validation over both sets of pre-region and post-region operation
        /// lists.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2
                , PostRegionOperations, PostRegionOperationsSet2);
        }

        #region Public Get / Put Functions
        /// <summary>
        /// Logs every command. Only algo_read and algo_lfm are accepted and answered with ok, and
        /// anything else, including an empty string, gets unknown command.
        /// </summary>
        public override string Put(string cmd)
        {
            FpgaDesign.Logger.Info("DUT{0}: AlgoSc17 --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string response = "unknown command";
            if (cmd == "algo_read")
            {
                response = "ok";
            }
            if (cmd == "algo_lfm")
            {
                response = "ok";
            }

            return response;
        }

        #endregion

        #region CollectDeviceInfo
        //Added to support DeviceInfo reporting
        public override string CollectDeviceInfo()
        {
            // The chip ID is written as hex with a 0x prefix, so DevId 0x1721B070 becomes
            // "0x1721B070". regionData stays null, so RegionData serializes as null.
            Dictionary<string, string> deviceInfo = new Dictionary<string, string>();
            Dictionary<string, string> regionData = null;

            //add the device IDs to the JSON string
            deviceInfo.Add("CHIPID", "0x" + Sc17Data.DevId.ToString("X"));

            //create the object and initialize it with the device IDs
            var deviceReport = new { Version = 2, DeviceInfo = deviceInfo, RegionData = regionData };

            //serialize the object and store it into a JSON string
            string deviceStatistic = JsonConvert.SerializeObject(deviceReport);

            // Clears DevId and HasFw after serializing, so a second call with no new boot in
            // between reports 0x0.
            Sc17Data.Reset();

            return deviceStatistic;
        }
        #endregion Collect Device Info
    }
}
