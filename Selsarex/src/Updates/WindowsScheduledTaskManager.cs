using System.IO.Pipes;
using System.Security.Principal;

namespace Selsarex.Updates;
