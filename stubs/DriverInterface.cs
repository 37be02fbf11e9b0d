// STAND-IN for the programmer host's driver interface (namespace DataIO.Viper.DriverInterface.Driver):
// the operation interfaces, the queue entries and the attributes that the drivers in src/ use.
// The host itself is not here; only the members the drivers call are.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
	public class DriverValidationError
	{
	}

	/// <summary>What every driver operation offers the host.</summary>
	public interface IOperation
	{
		string Name { get; }
		bool Enabled { get; set; }
		bool ModifiesDevice { get; }
		bool Validate(Collection<DriverValidationError> errors);
		string Put(string cmd);
	}

	public interface IRun : IOperation
	{
		void Run();
	}

	public interface IMultiSlice
	{
		long SliceOffset { get; }
		long NumberOfSlices { get; }
		long Length { get; }
		byte[] Data { get; }
	}

	public interface IMemoryRegion
	{
		string Name { get; }
		long SliceCount { get; }
		long SliceSizeBytes { get; }
		byte BlankState { get; }
		long MemoryMapOffset { get; }
	}

	/// <summary>Takes data from the host: program, verify.</summary>
	public interface IConsumeDataV3 : IOperation
	{
		void BeginRange(IMemoryRegion region, long startSliceIndex);
		void BeginWrite(IMultiSlice slice);
		void EndWrite(IMultiSlice slice);
		void EndRange(int[] rangeCrc);
	}

	/// <summary>Takes one pattern that the host repeats over the region: blank check.</summary>
	public interface IRepeatDataV3 : IConsumeDataV3
	{
		byte[] RepeatData { get; }
	}

	/// <summary>Gives data to the host: read.</summary>
	public interface IProduceDataV3 : IOperation
	{
		void BeginRange(IMemoryRegion region, long startSliceIndex);
		void Read(IMultiSlice dataSlice);
		void EndRange(int[] rangeCrc);
	}

	public enum ExecutionFlowType
	{
		Region,
		Memory,
		Production,
		PerRegion
	}

	public enum DriverOperationType
	{
		PreRegionOperation,
		Operation,
		RunSingleOperation,
		RegionOperation,
		CheckAndBackup,
		EraseByPartition,
		BlankCheck,
		Program,
		ProgramAdvanced,
		Verify,
		VerifyAdvanced,
		Custom
	}

	/// <summary>One step of a job: an operation to run, or a data step over regions.</summary>
	public class DriverOperation
	{
		public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
		{
			Type = type;
			Operation = operation;
			Regions = regions;
		}

		public DriverOperationType Type { get; }
		public IRun Operation { get; }
		public int[] Regions { get; }
	}

	public interface IDriverOperationQueue
	{
		Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
	}

	public enum ConfigurationAccess
	{
		ReadOnly,
		ReadWrite,
		Calibration
	}

	public enum ConfigurationPresentation
	{
		AsCheckbox,
		Integer
	}

	/// <summary>Marks a property the host shows in its settings.</summary>
	public class ConfigurableAttribute : Attribute
	{
		public ConfigurableAttribute(string name, ConfigurationAccess access, string description)
		{
		}

		public ConfigurableAttribute(string name, ConfigurationAccess access, string description,
			ConfigurationPresentation presentation)
		{
		}
	}

	/// <summary>Marks a property that holds a memory region.</summary>
	public class MemoryRegionAttribute : Attribute
	{
		public MemoryRegionAttribute(string name)
		{
		}
	}

	/// <summary>Marks a property that holds a process selection of the given enum type.</summary>
	public class ProcessAttributesAttribute : Attribute
	{
		public ProcessAttributesAttribute(string name, string description, Type processType)
		{
		}
	}
}
