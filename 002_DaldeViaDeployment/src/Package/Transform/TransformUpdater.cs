/*
 * Entry point that takes a target installation package, a transform package and a sequencer
 * callback in order to apply the transform.
 */
using System;
using DaldeVia.Deployment.Sequencers;

namespace DaldeVia.Deployment.Package.Transform
{
    public class TransformUpdater : MarshalByRefObject
    {
        public virtual void ApplyTransform(InstallationPackage TargetPackage, TransformPackage Transformation, ISequencerCallBack CallBack)
        {
        }
    }
}
