using System;

namespace OpenMS.Parameters.Attributes
{
    /// <summary>
    /// Names the TOPP tool (and its version) whose parameters a class holds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OpenMSToolAttribute : Attribute
    {
        public OpenMSToolAttribute(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }

        public string Version { get; }
    }
}

namespace OpenMS.Parameters.SelvaTor.Attributes
{
    /// <summary>
    /// A parameter node (section) of an OpenMS tool: on the class that holds the node's
    /// parameters, and on the property that holds the node.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class OpenMSNodeParameterMSSAttribute : Attribute
    {
        public OpenMSNodeParameterMSSAttribute(string name, string description = null)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }

        public string Description { get; }
    }

    /// <summary>
    /// A single-valued OpenMS parameter: its name in the tool and its OpenMS type ("int", "double",
    /// "string", "bool", "input-file", "output-file").
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OpenMSItemParameterMSSAttribute : Attribute
    {
        public OpenMSItemParameterMSSAttribute(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public string Type { get; }
    }

    /// <summary>
    /// A list-valued OpenMS parameter: its name in the tool and the OpenMS type of its items.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OpenMSListParameterMSSAttribute : Attribute
    {
        public OpenMSListParameterMSSAttribute(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public string Type { get; }
    }
}
