/*
 * Tree node holding a component Guid and its child nodes, passed across remoting boundaries by
 * reference. DefaultSequencer builds these trees from installed components for its rollback steps,
 * and Tag carries any value a caller attaches.
 */
namespace DaldeVia.Deployment.Sequencers
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.Remoting.Lifetime;
	using DaldeVia.Deployment.Package;

	public class PackageComponentGuidContainer : MarshalByRefObject
	{
		private System.Guid componentGuid = System.Guid.Empty;
		private System.Collections.Generic.List<PackageComponentGuidContainer> childs = new System.Collections.Generic.List<PackageComponentGuidContainer>();
		private object tag = null;

		public PackageComponentGuidContainer(Guid guid)
		{
			componentGuid = guid;
		}

		public virtual Guid ComponentGuid
		{
			get
			{
				return componentGuid;
			}
		}

		public virtual List<PackageComponentGuidContainer> Childs
		{
			get
			{
				return childs;
			}
		}

		public virtual object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}
	}
}
