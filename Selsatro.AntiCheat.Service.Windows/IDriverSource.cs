/*
 * Defines the queries that detection checks call; implementations supply the answers, which are
 * plain string lists plus one yes/no.
 */
using System.Collections.Generic;

namespace Selsatro.AntiCheat.Service.Windows;

public interface IDriverSource
{
    IReadOnlyList<string>? LoadedFiles();
    IReadOnlyList<string> RunningRegistered(IReadOnlyList<string> files);
    bool MacroDeviceExists();
    IReadOnlyList<string> InputFilters();
}
