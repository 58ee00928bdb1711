/*
 * Immutable outcome of one diagnostic. Output carries the step-by-step log, Result a one-line
 * summary and Successful the pass or fail flag, all fixed by the constructor.
 */
namespace GalneRo.Models
{
    public class DaltetecDiagnosticResult
    {
        public string Name { get; }
        public string Output { get; }
        public string Result { get; }
        public bool Successful { get; }

        public DaltetecDiagnosticResult(string name, string output, string result, bool successful)
        {
            Name = name;
            Output = output;
            Result = result;
            Successful = successful;
        }

    }
}
