namespace PosTester
{
    /// <summary>
    /// One detected caller ID box; Pos.PortHa holds the list of them.
    /// </summary>
    public class PortsHa
    {
        public string ComName { get; set; }
        public int Number { get; set; }
        public int ComNumber { get; set; }
        public int Line { get; set; }
        public bool State { get; set; }
        public int MinLineNumber { get; set; }
        public int MaxLineNumber { get; set; }
    }
}
