/*
 * Console sample that prints, for one application name, its update status, available version and
 * command number.
 */
using System;
using GalneRo.Services;

namespace GalneRo.Example
{
    /// <summary>
    /// What an application that the updater keeps up to date asks of GalneRo.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Update status: " + UpdateSummaryService.GetUpdateSummary("FuseDocsApp").Status);
            Console.WriteLine("Available version: " + UpdateSummaryService.GetUpdateInformation("FuseDocsApp").Version);
            Console.WriteLine("Command number: " + new UpdateCommandsMapper().GetCommand("FuseDocsApp"));
            // Then prints the name, pass or fail and result text of each diagnostic test.
            foreach (var result in new DaltetecDiagnosticFixture(new RestClientFactory()).RunAllTests())
            {
                Console.WriteLine($"{result.Name}: {(result.Successful ? "passed" : "failed")} - {result.Result}");
            }
        }
    }
}
