using System;

namespace Calsavio.SqlMatcher.Interfaces
{
    /// <summary>
    /// A plugin that PluginLoader finds in an SMP_*.dll. It keeps those whose Category is
    /// "Database Scripter", tries them highest Sequence first, and uses the first that is Active
    /// after Initialize.
    /// </summary>
    public interface ISqlMatcherPlugin
    {
        void Initialize();
        bool Active { get; }
        string Category { get; }
        double Sequence { get; }
        string Description { get; }
    }
}
