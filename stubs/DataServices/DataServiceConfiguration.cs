// Stand-in for the configuration types of WCF Data Services (System.Data.Services): Mono's
// System.Data.Services.dll is an empty shell and Microsoft.Data.Services is not served.
using System;
using System.Collections.Generic;
using System.Data.Services.Common;

namespace System.Data.Services
{
    [Flags]
    public enum EntitySetRights
    {
        None = 0,
        ReadSingle = 1,
        ReadMultiple = 2,
        WriteAppend = 4,
        WriteReplace = 8,
        WriteDelete = 16,
        WriteMerge = 32,
        AllRead = ReadSingle | ReadMultiple,
        AllWrite = WriteAppend | WriteReplace | WriteDelete | WriteMerge,
        All = AllRead | AllWrite
    }

    [Flags]
    public enum ServiceOperationRights
    {
        None = 0,
        ReadSingle = 1,
        ReadMultiple = 2,
        AllRead = ReadSingle | ReadMultiple,
        /// <summary>
        /// The library's ServiceOperationRights also has OverrideEntitySetRights; here All is only
        /// the two read rights.
        /// </summary>
        All = AllRead
    }

    /// <summary>
    /// The library's behavior class has many more settings; this stub keeps only
    /// MaxProtocolVersion.
    /// </summary>
    public sealed class DataServiceBehavior
    {
        public DataServiceProtocolVersion MaxProtocolVersion { get; set; }
    }

    /// <summary>
    /// What a service's InitializeService sets: access rules and page sizes by name, "*" for all.
    /// </summary>
    public sealed class DataServiceConfiguration
    {
        private readonly Dictionary<string, EntitySetRights> m_entitySetRights = new Dictionary<string, EntitySetRights>();
        private readonly Dictionary<string, ServiceOperationRights> m_operationRights = new Dictionary<string, ServiceOperationRights>();
        private readonly Dictionary<string, int> m_pageSizes = new Dictionary<string, int>();

        public DataServiceConfiguration()
        {
            DataServiceBehavior = new DataServiceBehavior();
        }

        public bool UseVerboseErrors { get; set; }

        public DataServiceBehavior DataServiceBehavior { get; private set; }

        public void SetEntitySetAccessRule(string name, EntitySetRights rights)
        {
            m_entitySetRights[name] = rights;
        }

        public void SetServiceOperationAccessRule(string name, ServiceOperationRights rights)
        {
            m_operationRights[name] = rights;
        }

        public void SetEntitySetPageSize(string name, int size)
        {
            m_pageSizes[name] = size;
        }

        internal bool Allows(string entitySetName, EntitySetRights rights)
        {
            return (Lookup(m_entitySetRights, entitySetName) & rights) == rights;
        }

        internal bool Allows(string operationName, ServiceOperationRights rights)
        {
            return (Lookup(m_operationRights, operationName) & rights) != 0;
        }

        internal int PageSize(string entitySetName)
        {
            return Lookup(m_pageSizes, entitySetName);
        }

        private static TValue Lookup<TValue>(Dictionary<string, TValue> values, string name)
        {
            TValue value;
            if (values.TryGetValue(name, out value) || values.TryGetValue("*", out value))
            {
                return value;
            }
            return default(TValue);
        }
    }
}

namespace System.Data.Services.Common
{
    public enum DataServiceProtocolVersion
    {
        V1,
        V2,
        V3
    }
}
