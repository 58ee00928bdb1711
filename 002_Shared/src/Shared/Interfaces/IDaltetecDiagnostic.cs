/*
 * Contract for one named diagnostic check that returns its outcome as a result object.
 */
using GalneRo.Models;

namespace GalneRo.Interfaces
{
  public interface IDaltetecDiagnostic
  {
    string Name { get; }    
    DaltetecDiagnosticResult RunTest();
  }
}
