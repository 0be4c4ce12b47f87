/*
 * Pairs a severity with error text for one diagnostic report.
 */
namespace Megalith.Meta
{
    public class Inspection
    {
        public Severity Severity { get; set; }
        public string Error { get; set; }
    }
}
