/*
 * Round-trips a value through the real RegistryService under a random key, so earlier runs can't
 * interfere, and checks that a never-written random key yields the supplied default.
 */
using System;
using Terminal.Sdk.Services;
using Xunit;

namespace Terminal.Sdk.Tests
{
    public class RegistryServiceTests
    {
        [Fact]
        public void WrittenValueIsReadBackAndUnknownKeyGivesDefault()
        {
            var registryService = new RegistryService();
            var key = "Test-" + Guid.NewGuid();
            var value = Guid.NewGuid().ToString();

            registryService.Write(key, value);

            Assert.Equal(value, registryService.Read(key, "default"));
            Assert.Equal("default", registryService.Read("Never-" + Guid.NewGuid(), "default"));
        }
    }
}
