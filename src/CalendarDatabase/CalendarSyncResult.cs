namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>What the synchronization did with one calendar item.</summary>
    public enum CalendarItemSyncResult_t
    {
        /// <summary>The stored definition is as new as the item; nothing was written.</summary>
        NothingToDo,
        Inserted,
        Modified,
        /// <summary>The item ended before the retention limit (or before the smallest SQL date) and is not kept.</summary>
        HistoricEvent,
        Error,
    }

    /// <summary>
    /// Outcome of one calendar database synchronization (or of one add, update or delete). A value type: the
    /// default is a successful run with all counts 0.
    /// </summary>
    public struct CalendarSyncResult_t
    {
        public enum Status_t
        {
            /// <summary>The run completed (the default).</summary>
            Ok,
            /// <summary>The list carried no definitions, so the database was left as it was.</summary>
            NothingToDo,
            /// <summary>The module could not run the synchronization (e.g. the database is not SQL based).</summary>
            ErrorAppInternal,
            /// <summary>The run failed and its transaction was rolled back.</summary>
            PreProcessedAndFailed,
            /// <summary>The run failed and even the rollback failed.</summary>
            ErrorLowLevel,
        }

        public Status_t Status { get; set; }
        /// <summary>Items handed in.</summary>
        public int CountTotal { get; set; }
        public int CountProcessed { get; set; }
        public int CountNew { get; set; }
        public int CountModified { get; set; }
        public int CountDeleted { get; set; }
        public int CountHistoric { get; set; }
        public int CountErrors { get; set; }

        public override string ToString()
        {
            return $"Status={Status}, Total={CountTotal}, Processed={CountProcessed}, New={CountNew}, Modified={CountModified}, " +
                   $"Deleted={CountDeleted}, Historic={CountHistoric}, Errors={CountErrors}";
        }
    }
}
