/*
 * A room project as one file (RoomConfiguration.erc): the resource configuration, the logic
 * configuration and the room organization, each in its own XML form, under one RoomConfiguration
 * root element. With considerInvariants, reading migrates the DMX data to the runtime format and
 * normalizes the organization; writing normalizes both first. Read failures are thrown as
 * XmlDeserializeException.
 */
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Calvavio.ErcBasics.Exceptions;

namespace Calvavio.ErcBasics.Config
{
    public class RoomConfiguration
    {
        private const string RootName = "RoomConfiguration";
        private const string OrganizationName = "RoomOrganization";
        private const int FileVersion = 1;

        public ResourceConfiguration ResourceConfiguration { get; set; }

        public LogicConfiguration LogicConfiguration { get; set; }

        public CfgRoomOrganization RoomOrganization { get; set; }

        public static RoomConfiguration ReadConfiguration(string path, bool considerInvariants) =>
            FromFileBytes(File.ReadAllBytes(path), considerInvariants);

        public static RoomConfiguration FromFileBytes(byte[] bytes, bool considerInvariants)
        {
            XElement root;
            try
            {
                using var stream = new MemoryStream(bytes);
                root = XDocument.Load(stream).Root;
            }
            catch (XmlException e)
            {
                throw new XmlDeserializeException($"Exception in RoomConfiguration.Read: {e.Message}");
            }
            if (root?.Name.LocalName != RootName)
                throw new XmlDeserializeException("The file is not a room configuration.");

            var resource = root.Element(nameof(ResourceConfiguration));
            var logic = root.Element(nameof(LogicConfiguration));
            if (resource == null || logic == null)
                throw new XmlDeserializeException("The room configuration is incomplete.");
            var configuration = new RoomConfiguration
            {
                ResourceConfiguration = ResourceConfiguration.Deserialize(ToStream(resource), considerInvariants),
                LogicConfiguration = LogicConfiguration.Deserialize(ToStream(logic)),
                RoomOrganization = ReadOrganization(root.Element(OrganizationName))
            };
            if (considerInvariants)
                configuration.NormalizeOrganization(true);
            return configuration;
        }

        public byte[] ToFileBytes(bool considerInvariants)
        {
            if (considerInvariants)
                NormalizeOrganization(true);
            var root = new XElement(RootName, new XAttribute("Version", FileVersion));
            using (var stream = new MemoryStream())
            {
                ResourceConfiguration.Serialize(stream);
                root.Add(Load(stream));
            }
            using (var stream = new MemoryStream())
            {
                LogicConfiguration.Serialize(stream);
                root.Add(Load(stream));
            }
            if (RoomOrganization != null)
            {
                using var stream = new MemoryStream();
                using (var writer = XmlWriter.Create(stream))
                    OrganizationSerializer.Serialize(writer, RoomOrganization);
                root.Add(Load(stream));
            }
            using var output = new MemoryStream();
            using (var writer = XmlWriter.Create(output, new XmlWriterSettings { Indent = true }))
                new XDocument(root).Save(writer);
            return output.ToArray();
        }

        /// <summary>A deep copy, made through the file form.</summary>
        public RoomConfiguration Clone() => FromFileBytes(ToFileBytes(false), false);

        /// <summary>
        /// Gives the project an organization with no missing lists. With clearUnknownAssignments,
        /// an object assigned to a group or subgroup that the organization does not hold is moved
        /// back to the room device list.
        /// </summary>
        public void NormalizeOrganization(bool clearUnknownAssignments)
        {
            RoomOrganization ??= new CfgRoomOrganization();
            RoomOrganization.Groups ??= [];
            RoomOrganization.Subgroups ??= [];
            foreach (var group in RoomOrganization.Groups.Where(g => g != null))
                group.Subgroups ??= [];
            if (!clearUnknownAssignments)
                return;
            foreach (var item in OrganizedItems())
            {
                try
                {
                    RoomOrganization.ResolvePlacement(item.Group, item.Subgroup);
                }
                catch (InvalidDataException)
                {
                    item.Group = null;
                    item.Subgroup = null;
                }
                catch (InvalidOperationException)
                {
                    item.Group = null;
                    item.Subgroup = null;
                }
            }
        }

        private IEnumerable<CfgOrganizedItem> OrganizedItems()
        {
            foreach (var owner in new object[] { ResourceConfiguration, LogicConfiguration })
            {
                if (owner == null) continue;
                foreach (var property in owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!property.PropertyType.IsArray ||
                        !typeof(CfgOrganizedItem).IsAssignableFrom(property.PropertyType.GetElementType()))
                        continue;
                    foreach (var item in (property.GetValue(owner) as Array ?? Array.Empty<object>()).OfType<CfgOrganizedItem>())
                        yield return item;
                }
            }
        }

        private static readonly XmlSerializer OrganizationSerializer =
            new(typeof(CfgRoomOrganization), new XmlRootAttribute(OrganizationName));

        private static CfgRoomOrganization ReadOrganization(XElement element)
        {
            if (element == null)
                return new CfgRoomOrganization();
            try
            {
                return (CfgRoomOrganization)OrganizationSerializer.Deserialize(ToStream(element)) ?? new CfgRoomOrganization();
            }
            catch (InvalidOperationException e)
            {
                throw new XmlDeserializeException($"Exception in RoomConfiguration.Read: {e.GetBaseException().Message}");
            }
        }

        private static XElement Load(MemoryStream stream)
        {
            stream.Position = 0;
            return XElement.Load(stream);
        }

        private static MemoryStream ToStream(XElement element)
        {
            var stream = new MemoryStream();
            element.Save(stream);
            stream.Position = 0;
            return stream;
        }
    }
}
