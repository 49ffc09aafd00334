/*
 * Checks that MyusersUserDataService rejects a null model, or an empty id on delete, with
 * ArgumentNullException before it touches its settings provider.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Moq;
using Synemex.Security.B2C.Contracts;

namespace Administration.Data.Tests;

public class MyusersUserDataServiceTests
{
    [Fact]
    public async Task RefusesANullModelOrAnEmptyIdBeforeReachingADatabase()
    {
        // Strict, so any call on the settings provider throws a MockException; ThrowsAsync needs
        // exactly ArgumentNullException, so each assertion also proves the guard runs before
        // settings are read.
        var settings = new Mock<IApplicationSettingsProvider>(MockBehavior.Strict);
        var service = new MyusersUserDataService(settings.Object, NullLogger<MyusersUserDataService>.Instance,
            Options.Create(new ConfiguredAppSettings { AppConfigLabel = "test" }), Mock.Of<IRoleDataService>(), Mock.Of<IGroupTypeDataService>());
        var id = Guid.NewGuid();

        await Assert.ThrowsAsync<ArgumentNullException>(() => service.CreateGroup(id, id, "creator", null, "tenant"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.UpdateGroup(id, id, null, "tenant"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.CreateOrganisation(id, id, "root", "creator", null, "tenant"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.UpdateOrganisation(id, null, "tenant"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.CreateUser(null, id, id.ToString(), "ann", "ann@example.com", "tenant"));
        // Guid.Empty is refused the same way as a null model, even though no model argument is
        // involved here.
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.DeleteOrgOrGroup(Guid.Empty, "tenant"));
    }
}
