using NvidiaGPUDataCollector.Models;
using System.Collections.Generic;

namespace NvidiaGPUDataCollector.Queries.Parsers
{
    /// <summary>
    /// Each implementation turns the text printed by one nvidia-smi command into data source
    /// members.
    /// </summary>
    public interface INvidiaSmiQueryParser
    {
        /// <summary>
        /// Metoda dostaje string z wyjścia komendy nvidia-smi
        /// zwraca obiekty prasujące tekst z w metody geterów
        /// typu 
        /// IDataSource foo=MyClass(input)
        /// string bar = foo.GetProperty()
        /// </summary>
        List<IDataSourceMember> Parse(string input);
    }
}
