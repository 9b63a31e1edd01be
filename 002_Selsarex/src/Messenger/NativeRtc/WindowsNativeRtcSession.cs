using System.Collections.Concurrent;
using System.IO.Pipes;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.Windows;

namespace Selsarex.Messenger.NativeRtc;
