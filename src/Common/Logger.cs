/*
 * Sets up the program's single log4net logger on first use of Log, when the static field is
 * initialised. Create adds a size-rolling file appender under the data folder at Info level,
 * unless the repository was already configured.
 */
using System.IO;
using System.Reflection;
using GI_Subtitles.Services.Data;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace GI_Subtitles.Common
{
    /// <summary>The program's one log, a rolling file under the data folder.</summary>
    public static class Logger
    {
        public static readonly ILog Log = Create();

        public static bool IsDebugEnabled => Log.IsDebugEnabled;

        private static ILog Create()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository(Assembly.GetExecutingAssembly());
            // The Configured flag keeps a second call from adding a second appender and writing
            // each line twice.
            if (!hierarchy.Configured)
            {
                var layout = new PatternLayout("%date [%thread] %-5level %message%newline");
                layout.ActivateOptions();
                // Rolls at 5MB and keeps three older files beside kaption.log, which keeps its
                // fixed name.
                var file = new RollingFileAppender
                {
                    File = Path.Combine(GameDataPaths.Root, "logs", "kaption.log"),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaxSizeRollBackups = 3,
                    MaximumFileSize = "5MB",
                    StaticLogFileName = true,
                    Layout = layout,
                };
                file.ActivateOptions();
                hierarchy.Root.AddAppender(file);
                hierarchy.Root.Level = log4net.Core.Level.Info;
                hierarchy.Configured = true;
            }
            // The logger is named after Logger, so every line shows that one name.
            return LogManager.GetLogger(typeof(Logger));
        }
    }
}
