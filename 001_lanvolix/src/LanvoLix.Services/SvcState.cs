using System.ServiceProcess;
using Microsoft.Win32;

namespace LanvoLix.Services;

public enum SvcState { Missing, Running, Stopped }
