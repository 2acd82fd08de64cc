/*
 * Turns DASH manifest text into a DashManifest by checking that the root is MPD and deserializing
 * its first child as a Period; blank input, another root, an empty root or a failed
 * deserialization give null.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using YoutubeContentLinksExtractor.Models;

namespace YoutubeContentLinksExtractor {
	internal class DashManifestParser {
		public DashManifest Parse(string manifestContent) {
			if(string.IsNullOrWhiteSpace(manifestContent)) return null;
			
			XmlDocument document = new XmlDocument();
			// External resources the manifest refers to are not resolved while loading.
			document.XmlResolver = null;
			document.LoadXml(manifestContent);
			
			if(document.DocumentElement == null) return null;
			if(document.DocumentElement.Name != "MPD") return null;
			if(document.DocumentElement.FirstChild == null) return null;
	
			XmlNode periodNode = document.DocumentElement.FirstChild;

			XmlSerializer serializer = new XmlSerializer(typeof(Period));
			using (TextReader stringReader = new StringReader(periodNode.OuterXml))
			using (XmlTextReader xrdr = new XmlTextReader(stringReader)) {
				// With namespace handling off, prefixed names are read as plain names.
				xrdr.Namespaces = false;
				xrdr.XmlResolver = null;
				try {
					// Only the first period's own XML is read, so just the first period becomes
					// the manifest; any later periods are ignored.
					return new DashManifest(serializer.Deserialize(xrdr) as Period);
				}
				catch(Exception) {
					return null;
				}
			}	
		}
	}
}
