// Stand-in for the host application's project model (TMAnalyzer.Model.*): the members the
// generator, the importer window and the host stand-in use, saved and loaded as JSON by
// ProjectFileService.
using graphml;
using TMAnalyzer.Model.SystemSettings;
using TMAnalyzer.Model.SystemSettings.Bus;

namespace TMAnalyzer.Model.ProjectSettings
{
    public class CurrentProject
    {
        public CurrentProject()
        {
        }

        public CurrentProject(string name, int frequency, string description, int version, int revision)
        {
            Name = name;
            Frequency = frequency;
            Description = description;
            Version = version;
            Revision = revision;
        }

        public string Name { get; set; } = "";
        /// <summary>Ticks per second.</summary>
        public int Frequency { get; set; }
        public string Description { get; set; } = "";
        public int Version { get; set; }
        public int Revision { get; set; }
        public SystemSetting SystemSetting { get; set; } = new();
    }
}

namespace TMAnalyzer.Model.SystemSettings
{
    public class SystemSetting
    {
        public List<Processor> Processors { get; set; } = new();
        public List<OsTimer> Timers { get; set; } = new();
        public List<OsTask> Tasks { get; set; } = new();
        public OsTask? SyncTask { get; set; }
        public List<AbstractBus> DataBuses { get; set; } = new();
        public List<AbstractProtocolDataUnit> TimedPdus { get; set; } = new();
        public List<EventChainReplacement> EventChainReplacements { get; set; } = new();
        public List<GraphML> EventChains { get; set; } = new();
    }

    public class Processor
    {
        public string Name { get; set; } = "";
    }

    public class OsTimer
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public double DriftInMs { get; set; }
        public bool Reference { get; set; }
    }

    public class OsRunnable
    {
        public string? Name { get; set; }
    }

    public class OsTaskRunnable
    {
        public OsRunnable? ChildRunnable { get; set; }
    }

    public class OsTask
    {
        public int Id { get; set; }
        public int IdOnProcessor { get; set; }
        public string? Name { get; set; }
        public string DisplayName => Name ?? $"task {Id}";
        /// <summary>The processor's index in <see cref="SystemSetting.Processors"/>: the core, which the AMALTHEA reader sets to it.</summary>
        public int Processor => Core;
        /// <summary>The period in milliseconds; 0 for a task without a periodic stimulus.</summary>
        public double Period { get; set; }
        public int Priority { get; set; }
        public double BudgetRuntime { get; set; }
        public int OnDoubleActivation { get; set; }
        public bool IsPseudoPeriodic { get; set; }
        public bool IsCooperative { get; set; }
        public string? Application { get; set; }
        public int Core { get; set; }
        public OsTimer? Timer { get; set; }
        public bool Ignore { get; set; }
        public bool PduReference { get; set; }
        public int HpSlot { get; set; }
        public double Threshold { get; set; }
        public List<OsTaskRunnable> Runnables { get; set; } = new();
    }

    /// <summary>A task activated by other tasks (its parents) rather than by a timer.</summary>
    public class OsTaskChained : OsTask
    {
        public List<ParentTask> Parent { get; set; } = new();
    }

    public class ParentTask
    {
        public int ModuloCalls { get; set; }
        public OsTask? Task { get; set; }
    }

    /// <summary>An entity of the event chains that stands for other runnables (Entity_Mapping.csv).</summary>
    public class EventChainReplacement
    {
        public string Entity { get; set; } = "";
        public string Replacement { get; set; } = "";
    }
}

namespace TMAnalyzer.Model.SystemSettings.Bus
{
    public enum BusType
    {
        Hssl,
        FlexRay,
        Ethernet,
        Can,
        Lin,
        Service
    }

    public abstract class AbstractBus
    {
        /// <summary>The index in <see cref="SystemSetting.DataBuses"/>; -1 until the bus is added there.</summary>
        public int Id { get; set; } = -1;
        public string Name { get; set; } = "";
        public BusType Type { get; set; }
    }

    public class DataBus : AbstractBus
    {
    }

    public abstract class AbstractProtocolDataUnit
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public AbstractBus? Bus { get; set; }
        public List<RunnableProcessingEntity> ProcessingEntities { get; set; } = new();
    }

    public class ProtocolDataUnit : AbstractProtocolDataUnit
    {
    }

    /// <summary>A runnable that sends or receives a PDU, and the task it runs in (null while unallocated).</summary>
    public class RunnableProcessingEntity
    {
        public OsRunnable? OsRunnable { get; set; }
        public OsTask? Task { get; set; }
    }
}

namespace TMAnalyzer.Model.EventChain
{
    /// <summary>How a restriction's value bounds the time; the comparison names alias the bound names.</summary>
    public enum RestrictionRelation
    {
        None = 0,
        Start,
        StartExclusive,
        End,
        EndExclusive,
        Equal,
        Unequal,
        GreaterEqualThan = Start,
        GreaterThan = StartExclusive,
        LessEqualThan = End,
        LessThan = EndExclusive,
        EqualTo = Equal,
        NotEqualTo = Unequal
    }
}

namespace TMAnalyzer.Model.Measurements
{
    /// <summary>The hyperperiods read from the binary files, per task id.</summary>
    public class Measurement
    {
        public List<Dictionary<int, long[][]>> Hyperperiods { get; } = new();
    }
}
