// Stand-in for the Android log sink of Serilog (WriteTo.AndroidLog, from a Xamarin package not served
// here), part of the Android platform stand-in: each event is one line on the console, as in logcat.
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Serilog {
    public static class LoggerConfigurationAndroidExtensions {
        public static LoggerConfiguration AndroidLog(this LoggerSinkConfiguration sinkConfiguration, string outputTemplate) {
            return sinkConfiguration.Sink(new AndroidLogSink(new MessageTemplateTextFormatter(outputTemplate)));
        }

        class AndroidLogSink : ILogEventSink {
            readonly ITextFormatter formatter;
            public AndroidLogSink(ITextFormatter formatter) { this.formatter = formatter; }

            public void Emit(LogEvent logEvent) {
                var text = new StringWriter();
                formatter.Format(logEvent, text);
                System.Console.Out.WriteLine(text.ToString().TrimEnd());
            }
        }
    }
}
