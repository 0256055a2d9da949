/*
 * Record for one serial-number sequencer: its algorithm, its starting value, its current sequence,
 * a batch week and a date. It holds data only.
 */
using System;

namespace KSNClass
{
    public class SequencerInfo
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Algorithm { get; set; }
        public string Init { get; set; }
        public int BatchWeek { get; set; }
        public string Sequence { get; set; }
        public DateTime Date { get; set; }
    }
}
