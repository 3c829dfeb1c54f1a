using System;
using Xunit;

namespace SmoCOM.Tests
{
    public class DelphiComUtilsTests
    {
        /// <summary>
        /// The Delphi client sends ":" for an empty string; one leading colon is removed.
        /// </summary>
        [Fact]
        public void DecodeStringParamRemovesOneLeadingColon()
        {
            Assert.Equal("", DelphiComUtils.DecodeStringParam(":"));
            Assert.Equal(":x", DelphiComUtils.DecodeStringParam("::x"));
            Assert.Equal("sa", DelphiComUtils.DecodeStringParam("sa"));
        }
    }
}
