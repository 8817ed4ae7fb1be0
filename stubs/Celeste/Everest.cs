/*
 * Stand-in for Everest, the mod loader inside Celeste: the module base classes, the list of loaded
 * modules, the log and the settings attributes, as far as the mod uses them. Register and
 * Unregister do the loader's part for one module: read its settings, Load it, and Unload it on exit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using YamlDotNet.Serialization;

namespace Celeste.Mod
{
    public class EverestModuleMetadata
    {
        public string Name { get; set; }
        public string VersionString { get; set; }
    }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata = new();
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;

        public abstract void Load();
        public abstract void Unload();
    }

    public class EverestModuleSettings
    {
    }

    public class EverestModuleSession
    {
    }

    public class EverestModuleSaveData
    {
    }

    public static class Everest
    {
        public static List<EverestModule> Modules { get; } = new();

        /// <summary>
        /// Reads the module's settings from the YAML of its saved settings file, as Everest does
        /// (properties marked [YamlIgnore] keep their defaults), adds it to Modules and loads it.
        /// </summary>
        public static void Register(EverestModule module, string settingsYaml = "")
        {
            if (module.SettingsType != null)
                module._Settings = (EverestModuleSettings)(new DeserializerBuilder().IgnoreUnmatchedProperties().Build()
                    .Deserialize(settingsYaml, module.SettingsType) ?? Activator.CreateInstance(module.SettingsType));
            Modules.Add(module);
            RunToEnd(module.Load);
        }

        public static void Unregister(EverestModule module)
        {
            RunToEnd(module.Unload);
            Modules.Remove(module);
        }

        /// <summary>
        /// Load and Unload may be async void. This waits until such a method has ended, so that
        /// the host goes on with the module loaded or unloaded.
        /// </summary>
        private static void RunToEnd(Action action)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            AsyncVoidContext context = new();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                action();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            if (context.Started.IsSet)
                context.Ended.Wait();
        }

        private class AsyncVoidContext : SynchronizationContext
        {
            public readonly ManualResetEventSlim Started = new(), Ended = new();

            public override void OperationStarted() => Started.Set();

            public override void OperationCompleted() => Ended.Set();
        }
    }

    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Prints to the console what Everest writes to its log: a line a message, for each tag from
    /// its own level up (Info where none is set).
    /// </summary>
    public static class Logger
    {
        private static readonly ConcurrentDictionary<string, LogLevel> Levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => Levels[tag] = level;

        public static void Log(LogLevel level, string tag, string message)
        {
            if (level >= Levels.GetValueOrDefault(tag, LogLevel.Info))
                Console.WriteLine($"[{tag}] {level}: {message}");
        }

        public static void Verbose(string tag, string message) => Log(LogLevel.Verbose, tag, message);
        public static void Debug(string tag, string message) => Log(LogLevel.Debug, tag, message);
        public static void Info(string tag, string message) => Log(LogLevel.Info, tag, message);
        public static void Warn(string tag, string message) => Log(LogLevel.Warn, tag, message);
        public static void Error(string tag, string message) => Log(LogLevel.Error, tag, message);
        public static void LogDetailed(Exception e, string tag = null) => Log(LogLevel.Error, tag ?? "Everest", e.ToString());
    }

    public class SettingSubMenuAttribute : Attribute
    {
    }

    public class SettingSubTextAttribute : Attribute
    {
        public SettingSubTextAttribute(string description)
        {
        }
    }

    public class SettingRangeAttribute : Attribute
    {
        public SettingRangeAttribute(int min, int max, bool largeRange = false)
        {
        }
    }

    public class SettingMinLengthAttribute : Attribute
    {
        public SettingMinLengthAttribute(int value)
        {
        }
    }

    public class SettingMaxLengthAttribute : Attribute
    {
        public SettingMaxLengthAttribute(int value)
        {
        }
    }
}
