/*
 * Holds an XSPF playlist as read-only properties and builds it only through ParseXSPF. ParseXSPF
 * walks the root element's attributes and child elements and fills the matching fields. Scalar
 * elements overwrite earlier values, attribution children become name/text pairs, link and meta
 * elements are keyed by their rel attribute, and each track under trackList is converted by
 * Track.TrackFromXmlNode. Any exception during parsing makes ParseXSPF return null rather than a
 * partly filled playlist.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LastFM.Core
{
    public class PlayList
    {
        public string Title
        {
            get { return this.title; }
        }

        public string Creator
        {
            get { return this.creator; }
        }

        public string Annotation
        {
            get { return this.annotation; }
        }

        public string Info
        {
            get { return this.info; }
        }

        public string Location
        {
            get { return this.location; }
        }

        public string Identifier
        {
            get { return this.identifier; }
        }

        public string Image
        {
            get { return this.image; }
        }

        public DateTime Date
        {
            get { return this.date; }
        }

        public string License
        {
            get { return this.license; }
        }

        /// <summary>
        /// The dictionaries and the track list are returned as live references, so changes by a
        /// caller alter this playlist.
        /// </summary>
        public Dictionary<string, string> Attributions
        {
            get { return this.attributions; } 
        }

        public Dictionary<string, string> Links
        {
            get { return this.links; }
        }

        public Dictionary<string, string> Metas
        {
            get { return this.metas; }
        }

        public List<Track> Tracks
        {
            get { return this.tracks; }
        }

        private string xmlns = string.Empty;
        private int version;

        private string title = string.Empty;
        private string creator = string.Empty;
        private string annotation = string.Empty;
        private string info = string.Empty; 
        private string location = string.Empty;
        private string identifier = string.Empty;
        private string image = string.Empty;
        /// <summary>
        /// DateTime.MinValue stays when the document has no date element.
        /// </summary>
        private DateTime date = DateTime.MinValue;
        private string license = string.Empty;
        private Dictionary<string, string> attributions = new Dictionary<string, string>();
        private Dictionary<string, string> links = new Dictionary<string, string>();
        private Dictionary<string, string> metas = new Dictionary<string, string>();
        private List<Track> tracks = new List<Track>();

        /// <summary>
        /// Private so that instances come only from ParseXSPF.
        /// </summary>
        private PlayList()
        {
        }

        public static PlayList ParseXSPF(string xspf)
        {
            XmlDocument doc;
            XmlNode documentNode;
            PlayList playList;
            try
            {
                // initiate the class
                playList = new PlayList();
                doc = new XmlDocument();
                // With no resolver set, external DTDs and entities named by the document are not
                // loaded.
                doc.XmlResolver = null;
                doc.LoadXml(xspf);
                // Index 1 relies on the document being the XML declaration followed directly by
                // the root element, which is the layout GetPlaylist produces.
                documentNode = doc.ChildNodes[1]; // playlist
                foreach (XmlAttribute nodeAttribute in documentNode.Attributes)
                {
                    switch (nodeAttribute.Name)
                    {
                        case "xmlns":
                            playList.xmlns = nodeAttribute.InnerText;
                            break;
                        case "version":
                            // A non-numeric version throws; the outer catch then makes the whole
                            // parse return null.
                            playList.version = Convert.ToInt32(nodeAttribute.InnerText);
                            break;
                    }
                }
                foreach (XmlNode node in documentNode.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "title":
                            playList.title = node.InnerText;
                            break;
                        case "creator":
                            playList.creator = node.InnerText;
                            break;
                        case "annotation":
                            playList.annotation = node.InnerText;
                            break;
                        case "info":
                            playList.info = node.InnerText;
                            break;
                        case "location":
                            playList.location = node.InnerText;
                            break;
                        case "identifier":
                            playList.identifier = node.InnerText;
                            break;
                        case "image":
                            playList.image = node.InnerText;
                            break;
                        case "date":
                            // Date text is parsed with the current culture, and text it cannot
                            // parse makes the whole parse return null.
                            playList.date = Convert.ToDateTime(node.InnerText);
                            break;
                        case "license":
                            playList.license = node.InnerText;
                            break;
                        case "attribution":
                            foreach (XmlNode attributionNode in node.ChildNodes)
                            {
                                // Indexer assignment, so a repeated child name keeps the last
                                // value instead of throwing.
                                playList.attributions[attributionNode.Name] = attributionNode.InnerText;
                            }
                            break;
                        case "link":
                            // A link without rel makes the attribute lookup null, and a repeated
                            // rel makes Add throw; either way the inner catch drops only that
                            // link.
                            try
                            {
                                playList.links.Add(node.Attributes["rel"].InnerText, node.InnerText);
                            }
                            catch
                            {
                            }
                            break;
                        case "meta":
                            try
                            {
                                // Same rule as for links: a meta without rel or with a rel already
                                // seen is skipped.
                                playList.metas.Add(node.Attributes["rel"].InnerText, node.InnerText);
                            }
                            catch
                            {
                            }
                            break;
                        case "trackList":
                            foreach (XmlNode trackNode in node.ChildNodes)
                            {
                                // Only track children count; any other element under trackList is
                                // ignored.
                                if (trackNode.Name == "track")
                                {
                                    Track track = Track.TrackFromXmlNode(trackNode);
                                    // Tracks that TrackFromXmlNode rejects by returning null are
                                    // skipped.
                                    if (track != null)
                                    {
                                        playList.tracks.Add(track);
                                    }
                                }
                            }
                            break;
                    }
                }
                return playList;
            }
            catch
            {
            }
            // Reached when anything above threw, including malformed XML.
            return null;
        }
    }
}
