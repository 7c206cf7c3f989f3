// The handles are shared with Flare.Native, which holds them.
global using CancellationTokenHandle = Flare.Native.Ffi.CancellationTokenHandle;
global using CursorHandle = Flare.Native.Ffi.CursorHandle;
global using StoreHandle = Flare.Native.Ffi.StoreHandle;
global using WriterHandle = Flare.Native.Ffi.WriterHandle;
