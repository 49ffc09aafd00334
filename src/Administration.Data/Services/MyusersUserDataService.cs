/*
 * Creates, updates and soft-deletes organisations, groups and users in two SQL Server databases,
 * one for users and organisations and one for role allocations. Each public method checks its
 * input, gets a connection string through GetConnectionString, and runs an inline T-SQL batch with
 * Dapper or ADO.NET. Most batches report 'Success' or the caught SQL error message as a single
 * scalar, and the C# side turns any other value into an exception. User creation goes in order:
 * login account, aspnet role membership, then profile, organisation and role-allocation records.
 * Failures are logged and rethrown unchanged.
 */
using Administration.Data.Contracts;
using Administration.Data.Models;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Synemex.Security.B2C.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Role = Administration.Data.Models.Structure.Role;
using User = Administration.Data.Models.Structure.User;

namespace Administration.Data.Services
{
    /// <summary>
    /// The _logger used throughout is inherited from ExternalUserDataService, which receives the
    /// injected logger through base(log).
    /// </summary>
    public class MyusersUserDataService : ExternalUserDataService, IMyusersUserDataService
    {
        private readonly IApplicationSettingsProvider _applicationSettingsProvider;
        private readonly IOptions<ConfiguredAppSettings> _options;
        private readonly IRoleDataService _roleDataService;
        private readonly IGroupTypeDataService _groupTypeDataService;

        /// <summary>
        /// Keys that GetConnectionString maps to the users/organisations database and the
        /// role-allocation database; any other value makes it return an empty string.
        /// </summary>
        private const string MYUSERSDB = "myusers";
        private const string MYROLESDB = "myroles";

        /// <summary>
        /// Compared with Role.Reference to set isSystemAdmin, which lets AddUserToRole include the
        /// aspnet 'SystemAdmin' role among the admin roles it grants.
        /// </summary>
        private const string ROLE_SYSAD = "SystemAdmin";

        public MyusersUserDataService(IApplicationSettingsProvider applicationSettingsProvider,
            ILogger<MyusersUserDataService> log,
            IOptions<ConfiguredAppSettings> options,
            IRoleDataService roleDataService,
            IGroupTypeDataService groupTypeDataService) : base(log)
        {
            _applicationSettingsProvider = applicationSettingsProvider;
            _options = options;

            _roleDataService = roleDataService;
            _groupTypeDataService = groupTypeDataService;
        }

        /// <summary>
        /// Maps a Group onto an Organisation row and inserts it under organisationId, with tenantId
        /// as the root. The group's type comes from its GroupTypeId through GetLegacyGroupType. For
        /// example, a type whose Reference is "Team" stores Type 6.
        /// </summary>
        public async Task CreateGroup(Guid groupId, Guid organisationId, string createdBy, Group model, string tenantId)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            try
            {
                // Type stored when the group has no GroupTypeId; it equals the fallback in
                // GetLegacyGroupType, so both a missing type and an unrecognised type give 2.
                var groupType = 2;

                if (model.GroupTypeId.HasValue)
                {
                    var type = await _groupTypeDataService.GetGroupTypeById(model.GroupTypeId.Value);
                    groupType = GetLegacyGroupType(type);
                }

                // SystemId fills both Reference and SystemId, and CreateOrgOrGroup writes it into
                // both the Reference and LdapReference columns.
                var organisation = new Organisation
                {
                    Name = model.Name,
                    Description = model.Description,
                    Reference = model.SystemId,
                    SystemId = model.SystemId
                };

                // Argument order matters: groupId becomes the new row's Id, organisationId its
                // ParentId and tenantId its RootId.
                await CreateOrgOrGroup(groupId, organisationId, tenantId, createdBy, organisation, groupType);
            }
            catch (Exception e)
            {
                // throw; rethrows the original exception with its stack trace after logging, so
                // callers see the SQL error message raised in CreateOrgOrGroup.
                _logger.LogError(e, $"Problem creating group {model.Name} for organisation {groupId}");
                throw;
            }
        }

        /// <summary>
        /// Rewrites the group's row through UpdateOrgOrGroup, including its Type column. A model
        /// without GroupTypeId therefore resets Type to 2, even if the row held 6 before.
        /// </summary>
        public async Task UpdateGroup(Guid groupId, Guid organisationId, Group model, string tenantId)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            try
            {
                var groupType = 2;

                if (model.GroupTypeId.HasValue)
                {
                    var type = await _groupTypeDataService.GetGroupTypeById(model.GroupTypeId.Value);
                    groupType = GetLegacyGroupType(type);
                }

                var organisation = new Organisation
                {
                    Name = model.Name,
                    Description = model.Description,
                    Reference = model.SystemId,
                    SystemId = model.SystemId
                };

                await UpdateOrgOrGroup(groupId, organisation, tenantId, groupType);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem updating group {model.Name} for organisation {groupId}");
                throw;
            }
        }

        /// <summary>
        /// Inserts a top-level organisation row with Type 0. The caller gives the root id directly,
        /// and the root must already exist as a row.
        /// </summary>
        public async Task CreateOrganisation(Guid organisationId, Guid parentId, string rootId, string createdBy, Organisation model, string tenantId)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            try
            {
                await CreateOrgOrGroup(organisationId, parentId, rootId, createdBy, model, 0);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem creating organisation {model.ShortName} for organisation {model.OrganisationId}");
                throw;
            }
        }

        /// <summary>
        /// Updates an organisation row with Type 0 through the same UPDATE that groups use.
        /// </summary>
        public async Task UpdateOrganisation(Guid organisationId, Organisation model, string tenantId)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            try
            {
                await UpdateOrgOrGroup(organisationId, model, tenantId, 0);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem updating organisation {model.ShortName} for organisation {model.OrganisationId}");
                throw;
            }
        }

        /// <summary>
        /// Shared insert for organisations and groups; orgType separates them (0 for organisations,
        /// the legacy group type for groups). It takes the first name and description entries whose
        /// Value is non-null. The ?? "" covers the case where no such entry exists, so the columns
        /// get an empty string instead of NULL.
        /// </summary>
        private async Task CreateOrgOrGroup(Guid organisationId, Guid parentId, string rootId, string createdBy, Organisation model, int orgType)
        {
            string myUsersConnectionString = await GetConnectionString(MYUSERSDB);
            var name = model.Name.FirstOrDefault(a => a.Value != null);
            var nameValue = name.Value ?? "";

            var description = model.Description.FirstOrDefault(a => a.Value != null);
            var descValue = description.Value ?? "";

            // The root must exist: if it doesn't, the batch selects an explanatory message and
            // RETURNs before inserting, and that message becomes the thrown exception. An unknown
            // parent is not an error: ParentId silently falls back to the root. For example, if
            // parentId matches no row and rootId exists, the new row is inserted with ParentId
            // equal to RootId. Enabled is fixed at 1, and Order, SelfRegistrationEnabled, OrgId,
            // Discoverable, Source and SourceIdentifier are fixed at 0.
            string sqlR = $@"
		        DECLARE 
                 @existingRoot uniqueidentifier,
                 @existingParent uniqueidentifier,

                 @Result [nvarchar](200) = null;

	
                SET @existingRoot = (select top 1 id from ef_Organisation where id = @RootId)

	                IF (@existingRoot IS NULL) 
	                BEGIN 
		                SET @Result='Root org with ID ' + @RootId + ' not in database';
		                SELECT @Result
		                RETURN
	                END

                SET @existingParent = (select top 1 id from ef_Organisation where id = @ParentId)

	                IF (@existingParent IS NULL) SET @ParentId = @RootId

                BEGIN TRY
                 BEGIN TRANSACTION;

	                INSERT INTO [dbo].[ef_Organisation]
                    ([Id]
                    ,[Name]
                    ,[Description]
                    ,[Email]
                    ,[Enabled]
                    ,[ParentId]
                    ,[RootId]
                    ,[CreatedBy]
                    ,[CreatedOn]
                    ,[LastModified]
                    ,[LastModifiedBy]
                    ,[Order]   
                    ,[Type]
                    ,[SelfRegistrationEnabled]
                    ,[OrgId]
                    ,[LdapReference]
                    ,[Reference]
                    ,[Discoverable]
                    ,[Source]
                    ,[SourceIdentifier])
                VALUES
                    (@organisationId
                    ,@name
                    ,@description
                    ,@SupportEmail
                    ,1
                    ,@ParentId
                    ,@RootId
                    ,@CreatedBy
                    ,GETDATE()
                    ,GETDATE()
                    ,@CreatedBy
                    ,0
                    ,@orgType
                    ,0
                    ,0
                    ,@SystemId
                    ,@SystemId
                    ,0
                    ,0
                    ,0)

	                COMMIT TRANSACTION
	                SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
	                SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result
";

            using var myUsersConnection = new System.Data.SqlClient.SqlConnection(myUsersConnectionString);
            // ExecuteScalarAsync returns the first column of the first row, which is the final
            // SELECT @Result or the early not-found message.
            var result = await myUsersConnection.ExecuteScalarAsync<string>(sqlR, new
            {
                organisationId,
                name = nameValue,
                description = descValue,
                supportEmail = model.SupportEmail,
                systemId = model.SystemId,
                parentId,
                rootId,
                createdBy,
                orgType
            });
            // Any value other than 'Success', including a null result, becomes an exception whose
            // message is the SQL text.
            if (result != "Success") throw new Exception(result);
        }

        private async Task UpdateOrgOrGroup(Guid organisationId, Organisation model, string tenantId, int type)
        {
            string myUsersConnectionString = await GetConnectionString(MYUSERSDB);
            var name = model.Name.FirstOrDefault(a => a.Value != null);
            var nameValue = name.Value ?? "";

            var description = model.Description.FirstOrDefault(a => a.Value != null);
            var descValue = description.Value ?? "";

            // Overwrites name, description, email, both reference columns, LastModified and Type
            // by Id; ParentId, RootId and Enabled are left unchanged. An Id that matches no row
            // updates nothing and still reports 'Success'.
            string sqlR = $@"
                DECLARE 
                 @Result [nvarchar](200) = null;

                BEGIN TRY
                 BEGIN TRANSACTION;

                    UPDATE [dbo].[ef_Organisation]
                    SET
                    [Name] = @name
                    ,[Description] = @description
                    ,[Email] = @SupportEmail
                    ,[LdapReference] = @SystemId
                    ,[Reference] = @SystemId
	                ,[LastModified] = GETDATE()
                    ,[Type] = @type
                    WHERE [Id] = @OrganisationId

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result
                ";

            using var myUsersConnection = new System.Data.SqlClient.SqlConnection(myUsersConnectionString);
            var result = await myUsersConnection.ExecuteScalarAsync<string>(sqlR, new
            {
                organisationId,
                name = nameValue,
                description = descValue,
                supportEmail = model.SupportEmail,
                systemId = model.SystemId,
                type
            });
            if (result != "Success") throw new Exception(result);
        }

        /// <summary>
        /// Soft-deletes an organisation or group and its membership and administrator rows by
        /// setting DeletedOn and DeletedBy. Guid.Empty is rejected with ArgumentNullException
        /// before any database call.
        /// </summary>
        public async Task DeleteOrgOrGroup(Guid id, string tenantId)
        {
            if (id == Guid.Empty) throw new ArgumentNullException(nameof(id));

            try
            {
                string myUsersConnectionString = await GetConnectionString(MYUSERSDB);

                // Every UPDATE is guarded by the row having RootId = @tenantId, so an id from
                // another tenant changes nothing yet still returns 'Success'. Only rows for @id
                // itself are touched; child organisations keep their records. The three updates
                // share one transaction and are rolled back together on error.
                string sqlR = $@"
                DECLARE 
                 @Result [nvarchar](200) = null;

                BEGIN TRY
                 BEGIN TRANSACTION;

                    UPDATE ef_organisationUser
	                SET DeletedOn = GETDATE(), DeletedBy = '00000000-0000-0000-0000-000000000000'
	                WHERE organisationId = @id AND EXISTS (SELECT 1 FROM ef_organisation WHERE id = @id AND RootId = @tenantId)

                    UPDATE ef_OrganisationAdministrator
	                SET DeletedOn = GETDATE(), DeletedBy = '00000000-0000-0000-0000-000000000000'
	                WHERE organisationId = @id AND EXISTS (SELECT 1 FROM ef_organisation WHERE id = @id AND RootId = @tenantId)
            
	                UPDATE ef_organisation 
	                SET DeletedOn = GETDATE(), DeletedBy = '00000000-0000-0000-0000-000000000000'
	                WHERE id = @id AND RootId = @tenantId

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result

                ";
                using var myUsersConnection = new System.Data.SqlClient.SqlConnection(myUsersConnectionString);
                var result = await myUsersConnection.ExecuteScalarAsync<string>(sqlR, new
                {
                    id,
                    tenantId
                });
                if (result != "Success") throw new Exception(result);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem deleting group/organisation for id {id}");
                throw;
            }
        }

        /// <summary>
        /// Creates a login account, role membership and profile records for a new user. The role is
        /// loaded by user.RoleId within organisationId. It counts as system admin when its
        /// Reference is "SystemAdmin" and as admin when IsAdmin holds.
        /// </summary>
        public async Task CreateUser(User user, Guid userId, string organisationId, string userName, string email, string tenantId)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            string connStringMyusers = await GetConnectionString(MYUSERSDB);
            string connStringMyroles = await GetConnectionString(MYROLESDB);

            // Generated before the try block, so a failure here propagates without the log entry
            // written below.
            var password = await CreatePassword(10);

            try
            {
                var role = await _roleDataService.GetRoleById(user.RoleId, organisationId);
                var isSystemAdmin = role.Reference == ROLE_SYSAD;
                var isAdmin = IsAdmin(role);

                // Runs in this order because AddUserToRole and CreateOrUpdateUser write rows keyed
                // by the userId that CreateAspnetUser registers.
                await CreateAspnetUser(userName, userId, email, password, connStringMyusers);
                await AddUserToRole(userId, connStringMyusers, isAdmin, isSystemAdmin);
                await CreateOrUpdateUser(user, userId, organisationId, email, tenantId, connStringMyusers, role, connStringMyroles);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem creating user record {userName} for user {userId}");
                throw;
            }
        }

        /// <summary>
        /// Grants aspnet roles only; it never removes any. The 'User' role is added if it exists
        /// and the user lacks it. When isAdminRole is set, every role named admin% or 'OrgAdmin' is
        /// added, plus 'SystemAdmin' when isSystemAdmin is set, minus pairs the user already holds.
        /// For example, a user already holding User and OrgAdmin, with admin roles {AdminReports,
        /// OrgAdmin}, gains only AdminReports.
        /// </summary>
        private async Task AddUserToRole(Guid userId, string connectionString, bool isAdminRole = false, bool isSystemAdmin = false)
        {
            string sqlR = $@"
            DECLARE @UserRoleId uniqueidentifier;
            DECLARE @AdminRoleIds TABLE (roleId uniqueidentifier);
            DECLARE @ExceptAdminRoleIds TABLE (userId uniqueidentifier, roleId uniqueidentifier);

            SET @UserRoleId = (SELECT RoleId FROM [dbo].[aspnet_Roles] WHERE RoleName = 'User');

            INSERT INTO @AdminRoleIds
            SELECT ro.roleId
            FROM aspnet_Roles ro
            WHERE ro.RoleName LIKE ('admin%') OR ro.RoleName = 'OrgAdmin' OR (ro.RoleName = 'SystemAdmin' AND @isSystemAdmin = 1)

            INSERT INTO @ExceptAdminRoleIds (userId, roleId)
            SELECT userId, roleId
            FROM aspnet_UsersInRoles
            WHERE UserId = @userId

            IF @UserRoleId IS NOT NULL
            BEGIN
	            -- The user role exists, so give it to the user if they don't have it
  
	            IF NOT EXISTS(select top 1 UserId, RoleId from aspnet_UsersInRoles where UserId = @userId and RoleId = @UserRoleId)
	            INSERT INTO [dbo].[aspnet_UsersInRoles]
		            ([UserId]
		            ,[RoleId])
	            VALUES
		            (@userId
		            ,@UserRoleId)
            END

            IF @isAdminRole = 1
            BEGIN
	            -- Give the user the admin roles as they are an admin if they don't have them
  
	            INSERT INTO [dbo].[aspnet_UsersInRoles]
		            ([UserId]
		            ,[RoleId])
	            SELECT @userId, roleId FROM @AdminRoleIds EXCEPT (select userId, roleId from @ExceptAdminRoleIds)
            END
            ";

            try
            {
                using var sqlConnection = new System.Data.SqlClient.SqlConnection(connectionString);
                // The batch ends without a SELECT, so the reader returns no rows and nothing is
                // read from it.
                await sqlConnection.ExecuteReaderAsync(sqlR, new { userId, isAdminRole, isSystemAdmin });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem updating role for user {userId}");
                throw;
            }
        }

        /// <summary>
        /// Refreshes profile, organisation and role-allocation records for an existing user. It
        /// creates no login or password. Admin aspnet roles are added when the role is an admin
        /// role, and existing roles are never removed here.
        /// </summary>
        public async Task UpdateUser(User user, Guid userId, string organisationId, string tenantId)
        {
            try
            {
                var role = await _roleDataService.GetRoleById(user.RoleId, organisationId);
                string connStringMyusers = await GetConnectionString(MYUSERSDB);
                string connStringMyroles = await GetConnectionString(MYROLESDB);
                var isSystemAdmin = (role.Reference == ROLE_SYSAD);

                if (IsAdmin(role))
                {
                    await AddUserToRole(userId, connStringMyusers, true, isSystemAdmin);
                }

                await CreateOrUpdateUser(user, userId, organisationId, user.Email, tenantId, connStringMyusers, role, connStringMyroles);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem updating user record for user {userId}");
                throw;
            }
        }

        /// <summary>
        /// Removes a user from an organisation in two batches, each with its own transaction. The
        /// first batch, in the users database, soft-deletes memberships and returns the
        /// organisations the user is now fully out of. The second, in the roles database,
        /// soft-deletes role allocations for those organisations. The two commit separately: if the
        /// second fails, the first stays committed and the exception is rethrown after logging.
        /// </summary>
        public async Task DeleteUser(Guid userId, string organisationId, string deletedBy)
        {
            try
            {
                string connStringMyusers = await GetConnectionString(MYUSERSDB);
                string connStringMyroles = await GetConnectionString(MYROLESDB);
                // Status 4 is written to the user's membership status for this organisation. User
                // and administrator rows are soft-deleted for the organisation and for any
                // organisation whose RootId is that organisation. The external id is cleared, and
                // a membership in @defaultOrgId is added if none is active. On error, THROW 50000
                // raises a SqlException from the reader. The final query returns organisations
                // with deleted but no active rows. For example, deleted rows for A and B plus an
                // active row for B give only A.
                string sqlR = $@"
                DECLARE 
                    @defaultOrgId uniqueidentifier = 'BEE52FE6-5CE6-E311-8CFE-78E3B597545B',
                    @Result [nvarchar](200) = null;

                DECLARE @deletedOrgs TABLE (orgId uniqueidentifier);
	            DECLARE @activeOrgs TABLE (orgId uniqueidentifier);
	
                BEGIN TRY
                    BEGIN TRANSACTION;
    
                    UPDATE ef_MembershipStatus
                    SET [Status] = 4
                    WHERE UserId = @userId AND OrganisationId = @organisationId AND DeletedOn IS NULL

                    UPDATE ou
                    SET ou.DeletedOn = GETDATE(), ou.DeletedBy = @deletedBy
                    FROM ef_OrganisationUser ou
                    LEFT JOIN ef_Organisation childOrg on childOrg.RootId = @organisationId
                    WHERE ou.UserId = @userId AND ou.DeletedOn IS NULL AND (ou.OrganisationId = @organisationId OR ou.OrganisationId = childOrg.Id)

                    UPDATE oa
                    SET oa.DeletedOn = GETDATE(), oa.DeletedBy = @deletedBy
                    FROM ef_OrganisationAdministrator oa
                    LEFT JOIN ef_Organisation childOrg on childOrg.RootId = @organisationId
                    WHERE oa.UserId = @userId AND oa.DeletedOn IS NULL AND (oa.OrganisationId = @organisationId OR oa.OrganisationId = childOrg.Id)

                    UPDATE ef_ConnectionUser 
                    SET DeletedOn = GETDATE(), DeletedBy = @deletedBy
                    WHERE UserId = @userId AND OrganisationId = @organisationId AND DeletedOn IS NULL

                    UPDATE ef_UserProfile 
                    SET ExternalId = ''
                    WHERE UserId = @userId AND DeletedOn IS NULL

                    INSERT INTO [dbo].[ef_OrganisationUser]
                                ([OrganisationId]
                                ,[UserId]
                                ,[CreatedOn]
                                ,[CreatedBy])
                    SELECT @defaultOrgId, @userId, GETDATE(), @deletedBy
                    WHERE NOT EXISTS (
                        SELECT 1 
                        FROM [dbo].[ef_OrganisationUser] 
                        WHERE OrganisationId = @defaultOrgId
                            AND UserId = @userId AND DeletedOn IS NULL
                    )

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

                IF @Result <> 'Success' THROW 50000, @Result, 1;

	                --RETURN THE ORGS THE USER HAS BEEN DELETED FROM
	                --all orgs deleted for the user
	                INSERT INTO @deletedOrgs
	                SELECT OrganisationId from ef_OrganisationUser where DeletedOn is not null and UserId = @userId
	                union all 
	                SELECT OrganisationId from ef_OrganisationAdministrator where DeletedOn is not null and UserId = @userId

	                --all orgs active for the user
	                INSERT INTO @activeOrgs
	                SELECT OrganisationId from ef_OrganisationUser where DeletedOn is null and UserId = @userId
	                union all 
	                SELECT OrganisationId from ef_OrganisationAdministrator where DeletedOn is null and UserId = @userId

	                --only return orgs that have no active records for the user (a user could have a deleted and active orguser record for the same org)
	                SELECT orgId from @deletedOrgs where orgId NOT IN (select orgId from @activeOrgs)
                ";


                // A plain SqlCommand reads the multi-row result; unlike Dapper, it needs OpenAsync
                // called explicitly before ExecuteReaderAsync.
                List<Guid> orgsDeleted = new List<Guid>();
                using var myUsersConnection = new System.Data.SqlClient.SqlConnection(connStringMyusers);
                using (var command = myUsersConnection.CreateCommand())
                {
                    command.CommandText = sqlR;

                    var sqlParams = new List<System.Data.SqlClient.SqlParameter>
                    {
                        new System.Data.SqlClient.SqlParameter("userId", userId),
                        new System.Data.SqlClient.SqlParameter("organisationId", organisationId),
                        new System.Data.SqlClient.SqlParameter("deletedBy",deletedBy)
                    };

                    command.Parameters.AddRange(sqlParams.ToArray());
                    await myUsersConnection.OpenAsync();
                    using var rdr = await command.ExecuteReaderAsync();
                    while (await rdr.ReadAsync())
                    {
                        // Column 0 is orgId from the final SELECT of the batch; earlier statements
                        // produce no result sets.
                        orgsDeleted.Add(rdr.GetGuid(0));
                    }
                }

                // Soft-deletes the user's role allocations in the organisations passed in
                // @organisationIds, except @defaultOrgId. It then adds an allocation in the
                // default organisation using its newest undeleted default 'User' role, unless an
                // active one already exists. An empty organisation list makes the UPDATE match
                // nothing.
                string sqlR2 = $@"
                DECLARE 
                 @defaultOrgId uniqueidentifier = 'BEE52FE6-5CE6-E311-8CFE-78E3B597545B',
                 @defaultOrgRoleId uniqueidentifier = 
	                 (select top 1 Id from Roles where OrganisationId = 'BEE52FE6-5CE6-E311-8CFE-78E3B597545B' 
	                 and IsDefault = 1 and [Name] = 'User' and DateDeleted is null order by DateCreated desc),
                 @Result [nvarchar](200) = null;

                BEGIN TRY
                 BEGIN TRANSACTION;
    
                    UPDATE ra
                    SET ra.DateDeleted = GETDATE(), ra.DeletedBy = @deletedBy
	                FROM RoleAllocations ra
                    WHERE ra.UserId = @userId AND ra.OrganisationId IN (select [Value] from @organisationIds) AND DateDeleted IS NULL
                        AND ra.OrganisationId <> @defaultOrgId

                    INSERT INTO RoleAllocations
                               ([OrganisationId]
                               ,[UserId]
                               ,[RoleId]
			                   ,[LastActive]
                               ,[DateCreated]
			                   ,[DateUpdated]
                               ,[CreatedBy]
			                   ,[UpdatedBy])
                    SELECT @defaultOrgId, @userId, @defaultOrgRoleId, 1, GETDATE(), GETDATE(), @deletedBy, @deletedBy
                    WHERE NOT EXISTS (
                        SELECT 1 
                        FROM RoleAllocations
                        WHERE OrganisationId = @defaultOrgId
                          AND UserId = @userId AND DateDeleted IS NULL
                    )

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result
                ";

                using (var connectionMyRoles = new System.Data.SqlClient.SqlConnection(connStringMyroles))
                {
                    var result = await connectionMyRoles.ExecuteScalarAsync<string>(sqlR2, new
                    {
                        userId,
                        organisationIds = CreateDataTable(orgsDeleted).AsTableValuedParameter("TVP_OrganisationId"),
                        deletedBy
                    });
                    if (result != "Success") throw new Exception(result);
                }
                
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Problem deleting user for id {userId}");
                throw;
            }
        }

        /// <summary>
        /// Builds the rows for the table-valued parameter. Columns.Add with only a name creates a
        /// string column, so each Guid is added as its string form. A null list returns a table
        /// with no columns at all, whereas an empty list returns a table with the "Value" column
        /// and no rows.
        /// </summary>
        private DataTable CreateDataTable(List<Guid> ids)
        {
            var table = new DataTable();
            if (ids is null)
            {
                return table;
            }
            table.Columns.Add("Value");

            foreach (var id in ids)
            {
                table.Rows.Add(id.ToString());
            }
            return table;
        }

        /// <summary>
        /// Writes the user's profile entries, primary email and status, then syncs organisation
        /// membership. Records for organisations outside the current set are removed first. User,
        /// admin and role-allocation records are then added for organisationId and every group.
        /// Empty first or last names skip their profile entries. Email and UserId2 are always
        /// written, UserId2 as an empty string when there is no reference.
        /// </summary>
        private async Task CreateOrUpdateUser(User user, Guid userId, string organisationId, string email, string tenantId, string connStringMyusers, Role role, string connStringMyroles)
        {
            var firstName = user.FirstName.FirstOrDefault(a => a.Value != null);
            var firstNameValue = firstName.Value ?? "";

            var lastName = user.LastName.FirstOrDefault(a => a.Value != null);
            var lastNameValue = lastName.Value ?? "";

            var reference = user.Reference ?? "";
            var extId = user.ExternalIdentifier ?? "";

            if (!string.IsNullOrEmpty(firstNameValue))
            {
                await CreateUpdateProfile(userId, "FirstName", firstNameValue, connStringMyusers);
            }

            if (!string.IsNullOrEmpty(lastNameValue))
            {
                await CreateUpdateProfile(userId, "LastName", lastNameValue, connStringMyusers);
            }

            await CreateUpdateProfile(userId, "Email", email, connStringMyusers);

            // The external identifier is stored under both SSOIdentifier and UniqueIdentifier, and
            // only when it is non-empty.
            if (!string.IsNullOrEmpty(user.ExternalIdentifier))
            {
                await CreateUpdateProfile(userId, "SSOIdentifier", user.ExternalIdentifier, connStringMyusers);
                await CreateUpdateProfile(userId, "UniqueIdentifier", user.ExternalIdentifier, connStringMyusers);
            }

            await CreateUpdateProfile(userId, "UserId2", reference, connStringMyusers);
            await CreateUpdateEfUserProfile(userId, firstNameValue, lastNameValue, extId, userId, connStringMyusers);

            // The address is always recorded as a single verified, primary email.
            var emails = new List<Email> { new Email { EmailAddress = email, Verified = true, Primary = true } };
            await CreateUpdateEfEmailAddresses(userId, emails, userId, connStringMyusers);

            // status stays an empty string when UserStatus or its Name is null, and that empty
            // value is still passed on. The call is skipped only when the name lookup itself
            // yields null.
            string status = "";
            if (user.UserStatus != null)
            {
                var userStatusName = user.UserStatus.Name;
                if (userStatusName != null)
                {
                    status = userStatusName.FirstOrDefault(us => us.Value != null).Value;
                }
            }

            if (status != null)
            {
                await CreateUpdateUserStatus(userId, status, user.TenantId, userId, connStringMyusers);
            }

            bool isAdmin = IsAdmin(role);

            // add org records for connected orgs
            await DeleteNonExistentOrgRecords(userId, user.Groups?.Select(g => g.GroupId).Append(new Guid(organisationId)).ToList() ?? new List<Guid>(), connStringMyusers);
            // The keep-list is the group ids plus organisationId. When Groups is null, the ?.
            // chain makes the whole expression null, so an empty list is passed and organisationId
            // is not in it. With Groups non-null, new Guid(organisationId) throws FormatException
            // for a non-GUID value before the TryParse check below.
            await DeleteNonExistentUserRoleAllocationRecords(userId, user.Groups?.Select(g => g.GroupId).Append(new Guid(organisationId)).ToList() ?? new List<Guid>(), userId, tenantId, connStringMyroles);

            // Primary-organisation records are written only when organisationId parses as a Guid.
            // Admins also get an administrator row, and a role allocation is added when a role was
            // loaded.
            if (Guid.TryParse(organisationId, out _))
            {
                await AddUserOrgRecord(userId, new Guid(organisationId), connStringMyusers);

                if (isAdmin)
                {
                    await AddAdminOrgRecord(userId, new Guid(organisationId), connStringMyusers);
                }

                if (role != null)
                {
                    await AddUserRoleAllocationRecordByRoleId(userId, new Guid(organisationId), role.RoleId, userId, tenantId, connStringMyroles);
                }
            }

            // Each group receives the same user, admin and role-allocation records as the primary
            // organisation, under the same single role.
            if (user.Groups != null)
            {
                foreach (var group in user.Groups)
                {
                    await AddUserOrgRecord(userId, group.GroupId, connStringMyusers);

                    if (isAdmin)
                    {
                        await AddAdminOrgRecord(userId, group.GroupId, connStringMyusers);
                    }

                    if (role != null)
                    {
                        await AddUserRoleAllocationRecordByRoleId(userId, group.GroupId, role.RoleId, userId, tenantId, connStringMyroles);
                    }
                }
            }

        }

        /// <summary>
        /// Resolves the connection string through the configured AppConfigLabel. Only MYUSERSDB and
        /// MYROLESDB select a provider call; any other key returns "".
        /// </summary>
        private async Task<string> GetConnectionString(string db)
        {
            var appConfigLabel = _options.Value.AppConfigLabel;
            var sqlConnectionString = "";

            if (db == MYUSERSDB)
            {
                sqlConnectionString = await _applicationSettingsProvider.GetMyUsersConnectionStringFromLabel(appConfigLabel, true);
            }

            if (db == MYROLESDB)
            {
                sqlConnectionString = await _applicationSettingsProvider.GetMyRolesConnectionStringFromLabel(appConfigLabel, true);
            }

            return sqlConnectionString;
        }

        /// <summary>
        /// Any Visibility other than its type's default counts as admin. A null role throws
        /// NullReferenceException here.
        /// </summary>
        private bool IsAdmin(Role role)
        {
            return role.Visibility != default;
        }

        /// <summary>
        /// Maps a group type's Reference to the integer stored in the Type column. For example,
        /// "ContactGroup" gives 8 and "MentorGroup" gives 9, while a null group type or any
        /// unlisted reference gives 2.
        /// </summary>
        private int GetLegacyGroupType(GroupType groupType)
        {
            return groupType?.Reference switch
            {
                "JobRole" => 5,
                "Team" => 6,
                "ContactGroup" => 8,
                "MentorGroup" => 9,
                _ => 2
            };
        }
    }
}
