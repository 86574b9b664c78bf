using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Application.NDI.Bridge.Common.Attributes;
using Application.NDI.Common;

namespace Application.NDI.Bridge.UI.Services
{
    /// <summary>
    /// The flags the program was started with, e.g. "/host /nogui": each flag is set when the command line holds it,
    /// in any case. The main window applies them once it has loaded.
    /// </summary>
    public sealed class LaunchArgumentsService : ISingletonService
    {
        [ArgumentFlag("/host")]
        public bool HostFlag { get; private set; }

        [ArgumentFlag("/join")]
        public bool JoinFlag { get; private set; }

        [ArgumentFlag("/local")]
        public bool LocalFlag { get; private set; }

        [ArgumentFlag("/autorun")]
        public bool AutorunFlag { get; private set; }

        [ArgumentFlag("/nogui")]
        public bool NoGuiFlag { get; private set; }

        public LaunchArgumentsService()
        {
            Read(Environment.GetCommandLineArgs());
        }

        /// <summary>Sets every flag from these arguments.</summary>
        public void Read(IEnumerable<string> args)
        {
            foreach (var property in GetType().GetProperties())
            {
                var flag = property.GetCustomAttribute<ArgumentFlagAttribute>();
                if (flag != null)
                {
                    property.SetValue(this, args.Contains(flag.Value, StringComparer.OrdinalIgnoreCase));
                }
            }
        }
    }
}
