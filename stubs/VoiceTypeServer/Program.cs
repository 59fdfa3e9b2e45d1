// STAND-IN for the VoiceType web backend (VOICETYPE_SERVER), which can't be had. It is not the
// real service: it answers every call the second program (ZalvaRo.Windows) makes, in memory, for
// local runs and tests. Sign-in codes are printed to this console; wallets start at zero and only
// the stand-in-only POST stub/topup can fill one; transcription and text modes build their text
// from what they received.
// Start: dotnet run --project stubs/VoiceTypeServer --urls http://127.0.0.1:5080
await VoiceTypeServer.StandIn.Build(args).RunAsync();
