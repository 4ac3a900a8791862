/*
 * Settings for a mock device: a fixed Id, plus a settable name, error probability and three timing
 * values. The two-argument constructor chains to the full one with defaults of zero error
 * probability, a 20 ms delay, a 500 ms connect delay and a 3000 ms timeout.
 */
using System;

namespace Eldatix.Mitedor.Common.Communication.Mock
{
    public class MockIdentifier
    {
        /// <summary>
        /// Has no setter, so it can only be set in the constructor.
        /// </summary>
        public string Id { get; }
        public string Name { get; set; }

        public double ErrorProbability { get; set; }

        public TimeSpan MockDelay { get; set; }
        public TimeSpan MockConnectDelay { get; set; }
        public TimeSpan MockTimeout { get; set; }

        public MockIdentifier(string id, string name) : this(id, name, 0, TimeSpan.FromMilliseconds(20),
            TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(3000))
        {
        }

        public MockIdentifier(string id, string name, double errorProbability, TimeSpan mockDelay,
            TimeSpan mockConnectDelay, TimeSpan mockTimeout)
        {
            Id = id;
            Name = name;
            ErrorProbability = errorProbability;
            MockDelay = mockDelay;
            MockConnectDelay = mockConnectDelay;
            MockTimeout = mockTimeout;
        }
    }
}
