/*
 * Builds a read-only track record from an XML playlist node by matching each child element's name
 * to a field. Scalar children overwrite their field, so if a name repeats the last one wins; link
 * and meta children go into dictionaries keyed by their rel attribute. Names that match no case,
 * including extension, are ignored. Any exception outside the link and meta entries makes the
 * factory return null instead of a partial track.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LastFM.Core
{
	public class Track
	{
		private string location = String.Empty;
		private string identifier = String.Empty;
		private string title = String.Empty;
		private string creator = String.Empty;
		private string annotation = String.Empty;
		private string info = String.Empty;
		private string image = String.Empty;
		private string album = String.Empty;
		private int trackNum = 0;
		private int duration = 0;

		private Dictionary<string, string> links = new Dictionary<string, string>();
		private Dictionary<string, string> metas = new Dictionary<string, string>();
		private string content = String.Empty;

		public string Location { get { return location; } }
		public string Identifier { get { return identifier; } }
		public string Title { get { return title; } }
		public string Creator { get { return creator; } }
		public string Annotation { get { return annotation; } }
		public string Info { get { return info; } }
		public string Image { get { return image; } }
		public string Album { get { return album; } }
		public int TrackNum { get { return trackNum; } }
		public int Duration { get { return duration; } }
		public Dictionary<string, string> Links { get { return links; } }
		public Dictionary<string, string> Metas { get { return metas; } }
		public string Content { get { return content; } }

		/// <summary>
		/// Private, so TrackFromXmlNode is the only way to create a Track.
		/// </summary>
		private Track()
		{
		}

		public static Track TrackFromXmlNode(XmlNode root)
		{
			try
			{
				Track track = new Track();
				// Value of an element node is null, so Content stays empty for element input.
				track.content = root.Value ?? String.Empty;

				foreach (XmlNode nd in root.ChildNodes)
				{
					// Matching is by exact, case-sensitive element name.
					switch (nd.Name)
					{
						case "location":
							track.location = nd.InnerText;
							break;

						case "identifier":
							track.identifier = nd.InnerText;
							break;

						case "title":
							track.title = nd.InnerText;
							break;

						case "creator":
							track.creator = nd.InnerText;
							break;

						case "annotation":
							track.annotation = nd.InnerText;
							break;

						case "info":
							track.info = nd.InnerText;
							break;

						case "image":
							track.image = nd.InnerText;
							break;

						case "album":
							track.album = nd.InnerText;
							break;

						case "trackNum":
							// Empty or non-numeric text throws FormatException, which the outer
							// catch turns into a null result for the whole track.
							track.trackNum = Convert.ToInt32(nd.InnerText);
							break;

						case "duration":
							track.duration = Convert.ToInt32(nd.InnerText);
							break;

						case "link":
							try
							{
								// A missing rel attribute throws NullReferenceException and a
								// repeated rel makes Add throw; either way only this entry is
								// dropped, so the first link for a rel is kept.
								track.links.Add(nd.Attributes["rel"].InnerText, nd.InnerText);
							}
							catch
							{
							}

							break;

						case "meta":
							try
							{
								track.metas.Add(nd.Attributes["rel"].InnerText, nd.InnerText);
							}
							catch
							{
							}

							break;

						case "extension":
							break;
					}
				}

				return track;
			}
			catch
			{
			}

			// Reached only when parsing threw, so callers must check for null.
			return null;
		}
	}
}
