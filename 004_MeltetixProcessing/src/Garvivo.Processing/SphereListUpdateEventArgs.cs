/*
 * Event payload that carries a SphereList update in a public field.
 */
using System;
using Garvivo.CloudClient;

namespace Garvivo.Processing
{
    public class SphereListUpdateEventArgs : EventArgs
    {
        public SphereListUpdateEventArgs(SphereList update)
        {
            Update = update;
        }

        public SphereList Update;
    }
}
