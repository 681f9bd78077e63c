/*
 * Maps .NET types to XML type names and back for DataContractSerializer through one shared
 * instance. Types enter the map by static registration: registered assemblies and attributes
 * together pick out attribute-marked types, and single types are added directly. Each registration
 * rebuilds that selection from all registrations so far and adds only types not yet mapped.
 * TryResolveType writes a mapped type as its short name in a namespace equal to its full name, and
 * ResolveName reads that namespace back. Unmapped types go to the serializer's known-type
 * resolver.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using System.Runtime.Serialization;
using System.Xml;

namespace BraroTec.ProcessingService.Service
{
    public class ManualDataContractResolver : DataContractResolver
    {
        /// <summary>
        /// Created on first use of Instance, which the registration methods and every endpoint
        /// given Instance share.
        /// </summary>
        private static ManualDataContractResolver instance;
        private static readonly XmlDictionary xmlTypeDictionary = new XmlDictionary();
        private static readonly List<Assembly> assemblies = new List<Assembly>();
        private static readonly List<Attribute> attributes = new List<Attribute>();
        private static readonly List<Type> types = new List<Type>();

        public static ManualDataContractResolver Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new ManualDataContractResolver();
                }
                return instance;
            }
        }

        /// <summary>
        /// An assembly adds nothing until some attribute is also registered, because the filter
        /// keeps only types matching a registered attribute.
        /// </summary>
        public static void RegisterAssembly(Assembly assembly)
        {
            assemblies.Add(assembly);
            Instance.ConstructTypeMap();
        }

        public static void RegisterAttribute(Attribute attribute)
        {
            attributes.Add(attribute);
            Instance.ConstructTypeMap();
        }

        public static void RegisterType(Type type)
        {
            types.Add(type);
            Instance.ConstructTypeMap();
        }

        private class XmlTypeInfo
        {
            public XmlDictionaryString XmlTypeName { get; set; }

            public XmlDictionaryString XmlFullName { get; set; }
        }

        private readonly Dictionary<string, Type> typesByFullName;
        private readonly Dictionary<Type, XmlTypeInfo> xmlInfoByType;

        private ManualDataContractResolver()
        {
            typesByFullName = new Dictionary<string, Type>();
            xmlInfoByType = new Dictionary<Type, XmlTypeInfo>();
        }

        /// <summary>
        /// Called after every registration, so each call scans every registered assembly again.
        /// </summary>
        private void ConstructTypeMap()
        {
            // A type is kept when it carries, directly or by inheritance, an attribute of the same
            // runtime class as a registered attribute. The field values of the registered
            // attribute instance are never compared.
            IEnumerable<Type> availableTypes = assemblies.SelectMany(assem => assem.GetTypes())
                .Where(type => attributes.Any(attr => type.IsDefined(attr.GetType(), true))).Distinct();

            AddTypesToMap(availableTypes);
            AddTypesToMap(types);
        }

        private void AddTypesToMap(IEnumerable<Type> availableTypes)
        {
            foreach (Type type in availableTypes)
            {
                string fullName = type.FullName;
                // Keyed by full name, so rebuilding skips types already mapped, and a later type
                // with the same full name is ignored.
                if (!typesByFullName.ContainsKey(fullName))
                {
                    typesByFullName[fullName] = type;
                    // For example, a type whose full name is A.B.Foo gets the type name Foo and
                    // the namespace A.B.Foo.
                    XmlTypeInfo xmlInfo = new XmlTypeInfo
                    {
                        XmlFullName = xmlTypeDictionary.Add(fullName),
                        XmlTypeName = xmlTypeDictionary.Add(type.Name)
                    };
                    xmlInfoByType.Add(type, xmlInfo);
                }
            }
        }

        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver,
            out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            if (xmlInfoByType.ContainsKey(type))
            {
                XmlTypeInfo xmlInfo = xmlInfoByType[type];
                typeName = xmlInfo.XmlTypeName;
                typeNamespace = xmlInfo.XmlFullName;
                return true;
            }
            // Types not in the map are named by the serializer's own known-type resolution.
            return knownTypeResolver.TryResolveType(type, declaredType, null, out typeName, out typeNamespace);
        }

        public override Type ResolveName(string typeName, string xsiTypeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            // The lookup uses only the namespace, which holds the full name written by
            // TryResolveType. The short type name is not checked.
            if (typesByFullName.ContainsKey(xsiTypeNamespace))
            {
                return typesByFullName[xsiTypeNamespace];
            }
            return knownTypeResolver.ResolveName(typeName, xsiTypeNamespace, null, knownTypeResolver);
        }
    }
}
