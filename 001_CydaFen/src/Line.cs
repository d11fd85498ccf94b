namespace CydaFen
{
    /// <summary>
    /// The line a signature pad control draws; ISigPadControl carries it and no member of it is read.
    /// </summary>
    public class Line
    {
    }
}
