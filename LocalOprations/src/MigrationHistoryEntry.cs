/*
 * A serializable record of one migration run: kind, both paths, status text, item counts, and
 * start and completion times.
 */
using System;

namespace LocalOprations
{
    [Serializable]
    public class MigrationHistoryEntry
    {
        public string Type { get; set; }
        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }
        public string Status { get; set; }
        public int TotalItems { get; set; }
        public int ProcessedItems { get; set; }
        public int FailedItems { get; set; }
        public DateTime StartedOn { get; set; }
        public DateTime CompletedOn { get; set; }
    }
}
