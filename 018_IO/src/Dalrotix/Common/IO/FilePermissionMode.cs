/*
 * Unix permission bits as flags. Each value is an octal mode written in decimal, so Default0755 =
 * 493 = 0755.
 */
using System;

namespace Dalrotix.Common.IO;

[Flags]
public enum FilePermissionMode : uint
{
	None = 0u,
	OwnerRead = 256u,
	OwnerWrite = 128u,
	OwnerExec = 64u,
	GroupRead = 32u,
	GroupWrite = 16u,
	GroupExec = 8u,
	OtherRead = 4u,
	OtherWrite = 2u,
	OtherExec = 1u,
	OwnerReadWriteExecute = 448u,
	GroupReadWriteExecute = 56u,
	OtherReadWriteExecute = 7u,
	Default0755 = 493u,
	Default0775 = 509u,
	Default0777 = 511u,
	Default0644 = 420u
}
