/*
 * Immutable snapshot of free-disk-space checking; by default, checking is off, space is not
 * exhausted and the remaining bytes are unknown.
 */
namespace Seq.Features.DiskStorage;

record FreeStorageSpace(bool IsCheckingEnabled = false, bool IsFreeSpaceExhausted = false, long? FreeSpaceRemainingBytes = null);
