using System.IO.Pipes;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.Recorded;
using Selsarex.WindowsRecorded061;

namespace Selsarex.Messenger.Windows;
