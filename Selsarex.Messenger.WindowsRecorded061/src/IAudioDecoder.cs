/*
 * Contract for disposable decoders that turn an owned local audio file into DecodedAudio.
 */
using System;

namespace Selsarex.Messenger.WindowsRecorded061;

internal interface IAudioDecoder : IDisposable { DecodedAudio Decode(string ownedLocalPath, Func<bool> current); }
