/*
 * Checks one packed product code: the first three groups are each reversed whole, each later hex
 * pair is swapped, and all is uppercase.
 */
using System;
using Xunit;

namespace GoSignUpdater.Tests
{
    public class MSITests
    {
        [Fact]
        public void TranslateMsiProductCodeGivesThePackedCodeOfItsExample()
        {
            Assert.Equal("87654321DCBA10FE32547698BADCFE10",
                MSI.TranslateMsiProductCode(new Guid("{12345678-ABCD-EF01-2345-6789abcdef01}")));
        }
    }
}
