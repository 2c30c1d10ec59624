using System;
using Utils;
using FCTaskProc;
using global::TaskProcessor.Communicator;

namespace TaskLauncher.TaskProcessor.Communicator
{
	/// <summary>Utils' Tp_* job settings turned into the engine's C* types</summary>
	internal static class Tp_Data_Extensions
	{
	}
}
