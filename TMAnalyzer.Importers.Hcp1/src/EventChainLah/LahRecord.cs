/*
 * Reads rows of an event-chain sheet into LahRecord objects and renders them back as text.
 * LahColumns holds zero-based column positions. It is built either from a header row through
 * FromHeader or from a colon-separated spec through Parse, and -1 marks an optional column that is
 * absent. LahRecordMap turns those positions into a CsvHelper mapping. When a row is read with it,
 * the setters of the string properties EventChainExecTime, StimulusSync and ResponseSync parse the
 * cell text into millisecond bounds and relation/width pairs, and their getters rebuild text from
 * those numbers. SplitSignals then expands a record whose signal cell holds several line-separated
 * names into one record per name.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;

using TMAnalyzer.Model.EventChain;

namespace TMAnalyzer.Importers.Hcp1.EventChainLah
{
    public class LahRecord
    {
        /// <summary>
        /// Matches an optional lower value with an optional unit followed by a dash, then an upper
        /// value with an optional unit, such as "2 ms - 5 ms". The pattern is not anchored, so the
        /// first such run anywhere in the cell is used.
        /// </summary>
        private static readonly Regex CetRegex = new Regex(@"(((?<lo>\d+(\.\d+)?)\s*(?<unit_lo>\w+)?)\s*-\s*)?((?<up>\d+(\.\d+)?)\s*(?<unit_up>\w+)?)");
        /// <summary>
        /// Matches an optional comparison operator, a number and a mandatory "ms" suffix, so values
        /// written in other units do not match at all.
        /// </summary>
        private static readonly Regex SyncRegex = new Regex(@"(?<relation>=|!=|>|<|>=|<=)?\s*(?<value>(\d+(\.\d+)?))\s*ms");

        /// <summary>
        /// Both execution-time bounds and the data age start as NaN, so EventChainExecTime reads as
        /// empty until a value is set. Keys start at -1, and both sync relations are None with
        /// width 0, which formats back to empty text.
        /// </summary>
        public LahRecord() : this(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, double.NaN, double.NaN, double.NaN, GraphMLEventChainExtension.LatencyConstraintType.Age, false, -1, -1, 0, RestrictionRelation.None, 0, RestrictionRelation.None, string.Empty)
        {
        }

        public LahRecord(string chainName, string anfTyp, string senderSwc, string senderRnb, string signalName, string receiverSwc, string receiverRnb, double eventChainExecTimeUpperBound, double eventChainExecTimeLowerBound, double dataAge, GraphMLEventChainExtension.LatencyConstraintType ltc, bool preventDataLoss, int senderKey, int receiverKey, double stimulusSync, RestrictionRelation stimulusRelation, double responseSync, RestrictionRelation responseRelation, string requirement)
        {
            ChainName = chainName;
            AnfTyp = anfTyp;
            SenderSwc = senderSwc;
            SenderRnb = senderRnb;
            SignalName = signalName;
            ReceiverSwc = receiverSwc;
            ReceiverRnb = receiverRnb;
            EventChainExecTimeUpperBound = eventChainExecTimeUpperBound;
            EventChainExecTimeLowerBound = eventChainExecTimeLowerBound;
            DataAge = dataAge;
            LatencyConstraintType = ltc;
            PreventDataLoss = preventDataLoss;
            SenderKey = senderKey;
            ReceiverKey = receiverKey;
            StimulusSyncWidth = stimulusSync;
            StimulusSyncRelation = stimulusRelation;
            ResponseSyncWidth = responseSync;
            ResponseSyncRelation = responseRelation;
            Requirement = requirement;
        }

        /// <summary>
        /// Copies every property one by one. SplitSignals uses it so each split record carries the
        /// same chain data under its own signal name.
        /// </summary>
        public LahRecord(LahRecord other) : this(other.ChainName, other.AnfTyp, other.SenderSwc, other.SenderRnb, other.SignalName, other.ReceiverSwc, other.ReceiverRnb, other.EventChainExecTimeUpperBound, other.EventChainExecTimeLowerBound, other.DataAge, other.LatencyConstraintType, other.PreventDataLoss, other.SenderKey, other.ReceiverKey, other.StimulusSyncWidth, other.StimulusSyncRelation, other.ResponseSyncWidth, other.ResponseSyncRelation, other.Requirement)
        {
        }

        public string ChainName { get; set; }
        public string AnfTyp { get; set; }
        public string SenderSwc { get; set; }
        public string SenderRnb { get; set; }
        public string SignalName { get; set; }
        public string ReceiverSwc { get; set; }
        public string ReceiverRnb { get; set; }
        public double EventChainExecTimeUpperBound { get; set; }
        public double EventChainExecTimeLowerBound { get; set; }
        public double DataAge { get; set; }
        public GraphMLEventChainExtension.LatencyConstraintType LatencyConstraintType { get; set; }
        public bool PreventDataLoss { get; set; }
        public int SenderKey { get; set; }
        public int ReceiverKey { get; set; }
        public double StimulusSyncWidth { get; set; }
        public RestrictionRelation StimulusSyncRelation { get; set; }
        public double ResponseSyncWidth { get; set; }
        public RestrictionRelation ResponseSyncRelation { get; set; }
        public string Requirement { get; set; }

        public string EventChainExecTime
        {
            get
            {
                var result = "";

                // A lower bound of 2 and an upper bound of 5 give "2ms - 5ms", and an upper bound
                // alone gives "5ms", all in invariant-culture number format.
                if (!double.IsNaN(EventChainExecTimeLowerBound))
                {
                    result = FormattableString.Invariant($"{EventChainExecTimeLowerBound}ms - ");
                }

                // A missing upper bound empties the whole result, even when a lower bound is set.
                if (double.IsNaN(EventChainExecTimeUpperBound))
                {
                    return string.Empty;
                }
                result += FormattableString.Invariant($"{EventChainExecTimeUpperBound}ms");

                return result;
            }
            set
            {
                var match = CetRegex.Match(value);

                // Text that does not match leaves both bounds as they were rather than clearing
                // them.
                if (!match.Success)
                {
                    return;
                }

                // An absent upper unit yields an empty string, which ToMilliseconds rejects, so a
                // bare number such as "5" throws ArgumentException.
                var unitString = match.Groups["unit_up"].Value;
                var valueString = match.Groups["up"].Value;
                var number = double.Parse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture);
                EventChainExecTimeUpperBound = ToMilliseconds(number, unitString, value);

                /* lower bound is optional */
                if (!match.Groups["lo"].Success)
                {
                    // Without a lower part, the lower bound keeps whatever value it already held,
                    // which is NaN for a fresh record.
                    return;
                }
                // A lower value without its own unit reuses the upper unit, so "1 - 2 s" yields
                // 1000 and 2000 milliseconds.
                if (match.Groups["unit_lo"].Success)
                {
                    unitString = match.Groups["unit_lo"].Value;
                }
                valueString = match.Groups["lo"].Value;
                number = double.Parse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture);

                EventChainExecTimeLowerBound = ToMilliseconds(number, unitString, value);
            }
        }

        /// <summary>
        /// Converts seconds, microseconds or milliseconds to milliseconds: 1.5 s gives 1500 and 250
        /// µs gives 0.25. The unit must match exactly and case-sensitively, and any other unit,
        /// including none, throws with the whole cell text in the message.
        /// </summary>
        private static double ToMilliseconds(double value, string unit, string cell)
        {
            double ms;

            switch (unit)
            {
                case "s":
                    ms = value * 1000;
                    break;

                case "µs":
                    ms = value / 1000;
                    break;

                case "ms":
                    ms = value;
                    break;

                default:
                    throw new System.ArgumentException("can't parse unit from " + cell);
            }

            return ms;
        }

        public string StimulusSync
        {
            get => Format(StimulusSyncRelation, StimulusSyncWidth);

            set
            {
                // Relation and width are always replaced together from one parse, so the pair
                // cannot drift apart.
                var (relation, width) = ParseSync(value);
                StimulusSyncRelation = relation;
                StimulusSyncWidth = width;
            }
        }

        public string ResponseSync
        {
            // Uses the same parsing and formatting as StimulusSync, applied to the response pair.
            get => Format(ResponseSyncRelation, ResponseSyncWidth);

            set
            {
                var (relation, width) = ParseSync(value);
                ResponseSyncRelation = relation;
                ResponseSyncWidth = width;
            }
        }

        /// <summary>
        /// Renders the operator, the invariant-culture width and "ms", so LessEqualThan with 10
        /// gives "&lt;=10ms". None gives empty text whatever the width, and ParseSync turns that
        /// back into (None, 0), so the empty case round-trips.
        /// </summary>
        private static string Format(RestrictionRelation relation, double width)
        {
            var str = width.ToString(CultureInfo.InvariantCulture);

            return relation switch
            {
                RestrictionRelation.None => string.Empty,
                RestrictionRelation.GreaterEqualThan => $">={str}ms",
                RestrictionRelation.GreaterThan => $">{str}ms",
                RestrictionRelation.LessEqualThan => $"<={str}ms",
                RestrictionRelation.LessThan => $"<{str}ms",
                RestrictionRelation.EqualTo => $"={str}ms",
                RestrictionRelation.NotEqualTo => $"!={str}ms",
                _ => throw new ArgumentOutOfRangeException(nameof(relation)),
            };
        }

        private static (RestrictionRelation, double) ParseSync(string value)
        {
            var match = SyncRegex.Match(value);

            /* emtpy strings are okay */
            if (!match.Success)
            {
                // Any text without a number followed by ms, such as "5 s", also lands here and
                // yields no restriction.
                return (RestrictionRelation.None, 0);
            }

            /* Relation is optional, default to Reuqired Data Age */
            var relationString = match.Groups["relation"].Success ? match.Groups["relation"].Value : "<=";
            // With no operator, "5ms" becomes LessEqualThan 5. For ">=5ms", regex backtracking
            // moves past the lone ">" alternative and reaches ">=", because a number cannot follow
            // the "=".
            var relation = relationString switch
            {
                "=" => RestrictionRelation.EqualTo,
                "!=" => RestrictionRelation.NotEqualTo,
                "<" => RestrictionRelation.LessThan,
                "<=" => RestrictionRelation.LessEqualThan,
                ">" => RestrictionRelation.GreaterThan,
                ">=" => RestrictionRelation.GreaterEqualThan,
                _ => throw new ArgumentException("can't parse relation", nameof(value))
            };

            var valueString = match.Groups["value"].Value;
            var number = double.Parse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture);

            return (relation, number);
        }

        public override string ToString()
        {
            // Lists only the chain, endpoint and timing fields; keys, synchronization values and
            // the requirement are left out of the text.
            return $"{nameof(ChainName)}: {ChainName}, {nameof(AnfTyp)}: {AnfTyp}, {nameof(SenderSwc)}: {SenderSwc}, {nameof(SenderRnb)}: {SenderRnb}, {nameof(SignalName)}: {SignalName}, {nameof(ReceiverSwc)}: {ReceiverSwc}, {nameof(ReceiverRnb)}: {ReceiverRnb}, {nameof(EventChainExecTimeUpperBound)}: {EventChainExecTimeUpperBound}, {nameof(EventChainExecTimeLowerBound)}: {EventChainExecTimeLowerBound}, {nameof(DataAge)}: {DataAge}, {nameof(LatencyConstraintType)}: {LatencyConstraintType}, {nameof(PreventDataLoss)}: {PreventDataLoss}";
        }

        /// <summary>
        /// Blank signal text returns this same instance in a one-element array rather than a copy.
        /// Otherwise the text is split at CR and LF with empty pieces dropped, so "A\r\nB" gives
        /// copies named A and B. Pieces are not trimmed, and the sequence is lazy, so each
        /// enumeration builds fresh copies.
        /// </summary>
        public IEnumerable<LahRecord> SplitSignals()
        {
            if (string.IsNullOrWhiteSpace(SignalName))
            {
                return new[] { this };
            }

            return SignalName.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(it => new LahRecord(this) { SignalName = it });
        }
    }

    /// <summary>
    /// Binds each record property to a fixed column index taken from LahColumns instead of to a
    /// header name.
    /// </summary>
    public sealed class LahRecordMap : CsvHelper.Configuration.ClassMap<LahRecord>
    {
        public LahRecordMap(LahColumns config)
        {
            Map(it => it.ChainName).Index(config.ChainName);
            Map(it => it.AnfTyp).Index(config.AnfTyp);
            Map(it => it.SenderSwc).Index(config.SenderSwc);
            Map(it => it.SenderRnb).Index(config.SenderRnb);
            Map(it => it.SignalName).Index(config.SignalName);
            Map(it => it.ReceiverSwc).Index(config.ReceiverSwc);
            Map(it => it.ReceiverRnb).Index(config.ReceiverRnb);
            // Mapped through the string property, so its setter parses and unit-converts the cell.
            Map(it => it.EventChainExecTime).Index(config.EventChainExecTime);
            Map(it => it.DataAge).Index(config.DataAge).TypeConverter<DataAgeConverter>();
            Map(it => it.LatencyConstraintType).Index(config.LatencyConstraintType).TypeConverter<LatencyConstraintTypeConverter>();
            Map(it => it.PreventDataLoss).Index(config.PreventDataLoss).TypeConverter<PreventDataLossConverter>();

            /* optional columns */
            if (config.SenderKey != -1)
            {
                // An index of -1 means the column is absent, and the key becomes the constant -1.
                // When the column is present, Default supplies -1 for an empty cell.
                Map(it => it.SenderKey).Index(config.SenderKey).Default(-1, false);
            }
            else
            {
                Map(it => it.SenderKey).Constant(-1);
            }

            if (config.ReceiverKey != -1)
            {
                Map(it => it.ReceiverKey).Index(config.ReceiverKey).Default(-1, false);
            }
            else
            {
                Map(it => it.ReceiverKey).Constant(-1);
            }

            if (config.SyncStimulus != -1)
            {
                // The empty default passes through ParseSync as (None, 0), which is the same
                // outcome as a missing column.
                Map(it => it.StimulusSync).Index(config.SyncStimulus).Default(string.Empty, false);
            }
            else
            {
                Map(it => it.StimulusSync).Constant(string.Empty);
            }

            if (config.SyncResponse != -1)
            {
                Map(it => it.ResponseSync).Index(config.SyncResponse).Default(string.Empty, false);
            }
            else
            {
                Map(it => it.ResponseSync).Constant(string.Empty);
            }

            if (config.RequirementId != -1)
            {
                Map(it => it.Requirement).Index(config.RequirementId).Default(string.Empty, false);
            }
            else
            {
                Map(it => it.Requirement).Constant(string.Empty);
            }
        }
    }

    /// <summary>column indices inside lah.csv file</summary>
    public readonly record struct LahColumns(int ChainName, int AnfTyp, int SenderSwc, int SenderRnb, int SignalName, int ReceiverSwc, int ReceiverRnb, int EventChainExecTime, int DataAge, int LatencyConstraintType, int PreventDataLoss, int SenderKey = -1, int ReceiverKey = -1, int SyncStimulus = -1, int SyncResponse = -1, int RequirementId = -1)
    {
        /// <summary>
        /// Needs at least eleven entries, otherwise indexing throws. Entries 11 to 15 fill the
        /// optional columns in declaration order, and any not given stay -1.
        /// </summary>
        public LahColumns(int[] indices) : this(indices[0], indices[1], indices[2], indices[3], indices[4], indices[5], indices[6], indices[7], indices[8], indices[9], indices[10], -1, -1, -1, -1, -1)
        {
            if (indices.Length > 11) SenderKey = indices[11];
            if (indices.Length > 12) ReceiverKey = indices[12];
            if (indices.Length > 13) SyncStimulus = indices[13];
            if (indices.Length > 14) SyncResponse = indices[14];
            if (indices.Length > 15) RequirementId = indices[15];
        }

        /// <summary>
        /// Reads a colon-separated list such as "0:1:2:3:4:5:6:7:8:9:10:12", where pieces are
        /// trimmed, empty ones dropped and a non-integer throws FormatException. In that example 12
        /// becomes SenderKey and the other optional columns stay -1.
        /// </summary>
        public static LahColumns Parse(string spec) => new([.. spec.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture))]);

        /// <summary>
        /// Tries each alias in order and returns the first header position whose trimmed text
        /// equals it, ignoring case, so an earlier alias wins even if a later one sits further
        /// left. A missing required column throws InvalidDataException naming the first alias and
        /// the full header, while a missing optional one returns -1.
        /// </summary>
        static int Find(bool required, string[] names, IReadOnlyList<string> header) { foreach (var n in names) for (int i = 0; i < header.Count; i++) if (string.Equals(header[i].Trim(), n, StringComparison.OrdinalIgnoreCase)) return i; if (required) throw new System.IO.InvalidDataException("LAH sheet has no \"" + names[0] + "\" column; header: " + string.Join(", ", header)); return -1; }

        /// <summary>
        /// The first eleven columns are required and the last five optional, and only AnfTyp
        /// accepts several header spellings.
        /// </summary>
        public static LahColumns FromHeader(IReadOnlyList<string> header) => new LahColumns(Find(true, ["Chain Name"], header), Find(true, ["Anf._Typ", "Anf. Typ", "Anforderungstyp"], header), Find(true, ["Sender SWC"], header), Find(true, ["Sender Runnable"], header), Find(true, ["Signal Name"], header), Find(true, ["Receiver SWC"], header), Find(true, ["Receiver Runnable"], header), Find(true, ["Event Chain Execution Time"], header), Find(true, ["Data Age"], header), Find(true, ["Latency Constraint Type"], header), Find(true, ["Prevent Data Loss"], header), Find(false, ["Sender Surrogate Key"], header), Find(false, ["Receiver Surrogate Key"], header), Find(false, ["Stimulus Synchronization"], header), Find(false, ["Response Synchronization"], header), Find(false, ["Requirement"], header));

        /// <summary>
        /// Writes all sixteen indices, including -1 for absent columns, in the order Parse reads
        /// them, so Parse(columns.ToString()) restores an equal value.
        /// </summary>
        public override string ToString() => string.Join(":", new[] { ChainName, AnfTyp, SenderSwc, SenderRnb, SignalName, ReceiverSwc, ReceiverRnb, EventChainExecTime, DataAge, LatencyConstraintType, PreventDataLoss, SenderKey, ReceiverKey, SyncStimulus, SyncResponse, RequirementId });
    }
}
