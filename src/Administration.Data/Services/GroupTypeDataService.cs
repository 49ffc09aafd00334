/*
 * Reads group types from the database through SQL views whose queries return JSON via FOR JSON,
 * with results fetched through the injected connection providers. Organisation-scoped reads keep
 * only group types attached at or above the organisation in its hierarchy. The by-reference and
 * by-id lookups filter that scoped list in memory and fall back to a system default entry when
 * nothing matches.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    public class GroupTypeDataService : IGroupTypeDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        private readonly ILogger _logger;
        /// <summary>
        /// IsDescendantOf is true for the node itself and its descendants, so this keeps group
        /// types defined on the organisation or any of its ancestors.
        /// </summary>
        private const string GetGroupTypesSQL = @"
select vwGTg.* 
from [dbo].[vw_GroupType_Get] as vwGTg
inner join [dbo].[Organisations] as o on o.[OrganisationHierarchy].IsDescendantOf(vwGTg.[OrganisationHierarchy])=1 and o.OrganisationId = @organisationId
FOR JSON PATH
";

        private const string GetAllGroupTypesSQL = @"
select vwGTg.* 
from [dbo].[vw_GroupType_Get] as vwGTg
FOR JSON PATH
";
        
        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER yields a single JSON object rather than an array, matching the
        /// single-item ExecuteQueryAsync call below.
        /// </summary>
        private const string GetGroupTypeSQL = @"
select vwGTg.* 
from [dbo].[vw_GroupType_Get] as vwGTg
where vwGTg.groupTypeId = @GroupTypeId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

        public GroupTypeDataService(IConnectionProvider connectionProvider
                            , JsonSerializerOptions jsonSerializerOptions
                            , ILogger<GroupTypeDataService> log
                            , NoHierachyRLSConnectionProvider noHierachyRLSConnectionProvider)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _noHierachyConnectionProvider = noHierachyRLSConnectionProvider;
        }

        public async Task<List<GroupType>> GetAllGroupTypes()
        {
            return await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetAllGroupTypesSQL);
        }

        public async Task<List<GroupType>> GetGroupTypes(Guid organisationId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL, new[] {
                new SqlParameter("organisationId",organisationId)
            });
        }
        /// <summary>
        /// Runs the same unfiltered query as GetAllGroupTypes, but through the separately injected
        /// provider instead of _connectionProvider.
        /// </summary>
        public async Task<List<GroupType>> GetAllGroupTypesNonHierarchichal()
        {
            return await _noHierachyConnectionProvider.ExecuteListQueryAsync<GroupType>(GetAllGroupTypesSQL);
        }
        
        public async Task<GroupType> GetGroupTypeById(Guid groupTypeId)
        {
            return await _connectionProvider.ExecuteQueryAsync<GroupType>(GetGroupTypeSQL, new[] {
                new SqlParameter("groupTypeId",groupTypeId)
            });
        }

        public async Task<GroupType> GetGroupTypeByReferenceAndOrg(string reference, Guid organisationId)
        {
            var allTypes = await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL, new[] {
                new SqlParameter("organisationId",organisationId)
            });

            // An empty or null scoped list returns null directly, so no default fallback is
            // attempted.
            if (allTypes == null || !allTypes.Any())
            {
                return null;
            }

            // Matching uses ordinal string equality; for example reference "ABC" does not match
            // "abc", which then drops to the default lookup.
            var groupType = allTypes.FirstOrDefault(x =>x!= null && x.Reference == reference);
            if (groupType == null)
            {
                // When no reference matches, the first entry flagged SystemDefault is returned
                // instead; if none is flagged, the result is null.
                groupType = allTypes.FirstOrDefault(x => x != null && x.SystemDefault);
            }

            return groupType;
        }

        public async Task<GroupType> GetGroupTypeByIdAndOrg(Guid id, Guid organisationId)
        {
            var allTypes = await _connectionProvider.ExecuteListQueryAsync<GroupType>(GetGroupTypesSQL, new[] {
                new SqlParameter("organisationId",organisationId)
            });

            if (allTypes == null || !allTypes.Any())
            {
                return null;
            }

            // Same shape as the reference lookup: an id not visible to this organisation yields
            // the first SystemDefault entry rather than null.
            var groupType = allTypes.FirstOrDefault(x => x != null && x.GroupTypeId == id);
            if (groupType == null)
            {
                groupType = allTypes.FirstOrDefault(x => x != null && x.SystemDefault);
            }

            return groupType;
        }
    }
}
