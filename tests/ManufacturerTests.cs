/*
 * Checks both branding classes by reflection. Each must have exactly 16 static non-public string
 * properties, and each of those must return a non-empty text. A key added without its text fails
 * the check, and one added to only one class fails the count.
 */
using System;
using System.Reflection;
using Xunit;

namespace Tests
{
    public class ManufacturerTests
    {
        [Theory]
        [InlineData(typeof(SensoWin.Manufacturer))]
        [InlineData(typeof(SensoWin.Manufacturer_Seldelio))]
        public void everyBrandingKeyHasItsText(Type manufacturer)
        {
            PropertyInfo[] keys = Array.FindAll(manufacturer.GetProperties(BindingFlags.Static | BindingFlags.NonPublic),
                key => key.PropertyType == typeof(string));
            Assert.Equal(16, keys.Length);
            foreach (PropertyInfo key in keys)
            {
                Assert.False(string.IsNullOrEmpty((string)key.GetValue(null)), key.Name);
            }
        }
    }
}
