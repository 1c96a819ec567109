using System.ComponentModel.DataAnnotations;

namespace Dalrotix.Core.Hints.Analysis
{
    /// <summary>
    /// Defines the preset index for a hint
    /// </summary>
    public sealed record HintIndex
    {
        /// <summary>
        /// Identifier
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Hint identifier
        /// </summary>
        [Required]
        public string HintId { get; set; }

        /// <summary>
        /// Preset index
        /// </summary>
        public int HintIdx { get; set; }
    }
}
