using System;

namespace DaldeVia.Deployment.Sequencers.Standards
{
	/// <summary>
	/// Encapsule un appel a une delegue en tant qu'op.
	/// </summary>
	public class DelegateInvokerStep : BaseSequencerStep
	{
		/// <summary>
		/// Signature de la méthode a appeler
		/// </summary>
		/// <param name="callBack">Interface de listerner de sequenceur</param>
		public delegate void DelegateInvokerMethod(ISequencerCallBack callBack);

		private DelegateInvokerMethod method;

		/// <summary>
		/// Méthode a appeler
		/// </summary>
		public virtual DelegateInvokerMethod Method
		{
			get { return method; }
			set { method = value; }
		}

		/// <summary>
		/// Description de l'appel
		/// </summary>
		public virtual string Description
		{
			get { return MessageDescription; }
			set { messageDescription = value; }
		}

		/// <summary>
		/// Caption de l'appel
		/// </summary>
		public virtual string Caption
		{
			get { return MessageCaption; }
			set { messageCaption = value; }
		}

		private bool canFail = false;
		/// <summary>
		/// Permet d'indiquer si l'appel a la methode peut échouer sans bloquer le sequenceur
		/// </summary>
		public virtual bool CanFail
		{
			get { return canFail; }
			set { canFail = value; }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="method">Methode a appeler</param>
		/// <param name="caption">Titre de la methode</param>
		/// <param name="description">Description de la methode</param>
		public DelegateInvokerStep(DelegateInvokerMethod method, string caption, string description)
		{
			this.method = method;
			Description = description;
			Caption = caption;
		}

		/// <summary>
		/// The index always advances by exactly one, matching SequenceCount, even when Method is
		/// null or its failure is tolerated.
		/// </summary>
		protected override void OnBeginExecuteStep(ISequencerCallBack callBack, ref int index, int maxIndex)
		{
			if (Method != null)
			{
				if (CanFail)
				{
					try
					{
						// DynamicInvoke wraps errors in TargetInvocationException. With CanFail
						// the error is traced and swallowed. Otherwise it propagates and the index
						// is not advanced.
						Method.DynamicInvoke(callBack);
					}
					catch (Exception e) { e.TraceException(true); }
				}
				else Method.DynamicInvoke(callBack);
			}
			index++;
			callBack.OnMoveIndex(index, maxIndex);
		}

		/// <summary>
		/// All the work happens in OnBeginExecuteStep.
		/// </summary>
		protected override void OnFinishExecuteStep(ISequencerCallBack callBack, int orignal_index, ref int index, int maxIndex)
		{
		}

		/// <summary>
		/// Must equal the number of index increments made in OnBeginExecuteStep.
		/// </summary>
		public override int SequenceCount
		{
			get { return 1; }
		}
	}
}
