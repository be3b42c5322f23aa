namespace Talvino.Core.Models
{
    /// <summary>
    /// Argon2id parameters persisted for future compatibility checks.
    /// </summary>
    public sealed class KdfParameters
    {
        /// <summary>Memory cost in kibibytes.</summary>
        public int MemorySizeKb { get; set; } = 65536;

        /// <summary>Iteration count.</summary>
        public int Iterations { get; set; } = 3;

        /// <summary>Degree of parallelism.</summary>
        public int DegreeOfParallelism { get; set; } = 4;
    }
}
