/*
 * Checks how XMLUtils reads typed attribute values and formats dates, each case on a one-element
 * document built from an attribute string.
 */
using System;
using System.Xml;
using TIPlugin;
using Xunit;

namespace TIPlugin.Tests
{
	public class XMLUtilsTests
	{
		static XmlElement Element(string attrs)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Item " + attrs + "/>");
			return doc.DocumentElement;
		}

		/// <summary>
		/// Only 1, -1 and true in any letter case read as true; every other text, even an empty
		/// one, gives false.
		/// </summary>
		[Theory]
		[InlineData("1", true)]
		[InlineData("-1", true)]
		[InlineData("TrUe", true)]
		[InlineData("0", false)]
		[InlineData("yes", false)]
		[InlineData("", false)]
		public void BoolReaderTakesOnlyOneMinusOneAndTrue(string text, bool expected)
		{
			// Starting from the opposite value proves the reader writes false as well as true.
			bool value = !expected;
			XMLUtils.SetFromXMLAttr(Element("V=\"" + text + "\""), "V", ref value);
			Assert.Equal(expected, value);
		}

		[Fact]
		public void AbsentAttributeLeavesTheCallersValue()
		{
			XmlElement el = Element("");
			string s = "keep";
			bool b = true;
			int i = 7;
			Guid g = Guid.NewGuid(), before = g;
			XMLUtils.SetFromXMLAttr(el, "V", ref s);
			XMLUtils.SetFromXMLAttr(el, "V", ref b);
			XMLUtils.SetFromXMLAttr(el, "V", ref i);
			XMLUtils.SetFromXMLAttr(el, "V", ref g);
			Assert.Equal("keep", s);
			Assert.True(b);
			Assert.Equal(7, i);
			Assert.Equal(before, g);
		}

		[Fact]
		public void NumberThatIsEmptyOrNotANumberThrowsAndLeavesTheValue()
		{
			int i = 7;
			long l = 8;
			// Bad numbers throw FormatException before the caller's variable is changed.
			Assert.Throws<FormatException>(() => XMLUtils.SetFromXMLAttr(Element("V=\"\""), "V", ref i));
			Assert.Throws<FormatException>(() => XMLUtils.SetFromXMLAttr(Element("V=\"x\""), "V", ref l));
			Assert.Equal(7, i);
			Assert.Equal(8, l);
		}

		[Fact]
		public void GuidAttributeEmptyGivesEmptyAndBracedParses()
		{
			Guid g = Guid.NewGuid();
			// An empty GUID attribute overwrites the value with Guid.Empty rather than leaving it.
			XMLUtils.SetFromXMLAttr(Element("V=\"\""), "V", ref g);
			Assert.Equal(Guid.Empty, g);

			Guid expected = Guid.NewGuid();
			XMLUtils.SetFromXMLAttr(Element("V=\"{" + expected + "}\""), "V", ref g);
			Assert.Equal(expected, g);
		}

		[Fact]
		public void DateTimeToXSDWritesTheSortablePattern()
		{
			// Milliseconds are dropped and no zone suffix is written, even for a UTC time.
			Assert.Equal("2026-03-04T05:06:07", XMLUtils.DateTimeToXSD(new DateTime(2026, 3, 4, 5, 6, 7, 123, DateTimeKind.Utc)));
		}
	}
}
