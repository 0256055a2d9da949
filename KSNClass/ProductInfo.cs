/*
 * Record for one product: the sequencer it draws on, the last serial number issued for it and a
 * date. It holds data only.
 */
using System;

namespace KSNClass
{
    public class ProductInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Sequencer { get; set; }
        public string SNlast { get; set; }
        public DateTime Date { get; set; }
    }
}
