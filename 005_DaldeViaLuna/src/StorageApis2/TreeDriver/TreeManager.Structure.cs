using System.Collections.Generic;

using DaldeVia.Luna.Interfaces.Streams;
using DaldeVia.Luna.StorageApis2.Driver;
using DaldeVia.Luna.Helpers;
using DaldeVia.Luna.BaseTypes.Collections;
using DaldeVia.Luna.Commons;

namespace DaldeVia.Luna.StorageApis2.TreeDriver
{
	/// <summary>
	///   Représente un gestionnaire de noeuds.
	/// </summary>
	public partial class TreeManager
	{
		/// <summary>
		///   Représente la file d'attente de destruction.
		/// </summary>
		/// <remarks>
		///   Cette liste est scannée en continu dans une file en arrière plan.
		/// </remarks>
		Queue<ulong> deletionQueue;

		protected virtual Queue<ulong> DeletionQueue
		{
			get { return deletionQueue; }
			set { deletionQueue = value; }
		}

		bool closing;

		protected virtual bool Closing
		{
			get { return closing; }
			set { closing = value; }
		}

		bool stepQueueWorking;

		protected virtual bool StepQueueWorking
		{
			get { return stepQueueWorking; }
			set { stepQueueWorking = value; }
		}
	}
}
