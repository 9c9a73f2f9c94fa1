using NasStandIn;
using System;
using System.IO;
using Xunit;

namespace BackEnd.Tests
{
    // One NAS stand-in, from the nas.json that ships with it, for every test that talks to a NAS.
    public sealed class StandInFixture : IDisposable
    {
        public StandIn Nas { get; }

        public StandInFixture()
        {
            Nas = new StandIn(NasConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nas.json")));
            Nas.Start();
        }

        public void Dispose() => Nas.Dispose();
    }

    [CollectionDefinition("nas")]
    public class NasCollection : ICollectionFixture<StandInFixture> { }
}
