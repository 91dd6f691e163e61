/*
 * Checks that customer data fetched through BackendSynchronousRequestsService reaches
 * CustomerInfoProvider and AccountDetailsModel, using the same backend fixture as the API tests.
 * Each test signs in as the free account, builds the service and provider over the fixture's
 * Config, and calls StartupStart, BackendUpdate and StartupFinished in that order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WinClient.API;
using WinClient.API.Tests;
using WinClient.Common;
using WinClient.Common.Entities.Customer;
using WinClient.Models;
using WinClient.Providers;
using WinClient.Serenity;
using Xunit;

namespace WinClient.ARM.Tests
{
    /// <summary>
    /// Shares the fixture, so these tests run one after another with BackendServiceTests.
    /// </summary>
    [Collection("BackendStandIn")]
    public class AccountTests
    {
        private readonly BackendStandInFixture _standIn;

        public AccountTests(BackendStandInFixture standIn) => _standIn = standIn;

        [Fact]
        public async Task FreeAccount_PlanUpgradeLinkAndTrafficFromTheBackendReachTheAccountModel()
        {
            await _standIn.LogIn("free@example.test", "Free-Pass1");
            var backend = new BackendSynchronousRequestsService(new BaseWebService(_standIn.Config), _standIn.Config, new CommandLine());
            var customerInfo = new CustomerInfoProvider(_standIn.Config, backend);
            var account = new AccountDetailsModel(customerInfo);

            // As the main view model does after login.
            backend.StartupStart();
            await customerInfo.BackendUpdate();
            backend.StartupFinished();

            Assert.Equal("Freemium", account.Settings.CurrentPlan);
            Assert.True(account.CanUpgradePlan);
            Assert.True(account.HasAccountUpdates);
            Assert.Equal("https://app.vendor.example/login?vpn_username=vpnfree", customerInfo.LoginUrl);
            // 10240 MB is 10 × 1024 in total and 2048 MB is 2 × 1024 left for the free account.
            Assert.Equal(10240, customerInfo.TrafficTotalMegabytes);
            Assert.Equal(2048, customerInfo.TrafficLeftMegabytes);
        }

        [Fact]
        public async Task BackendUpdate_WithAnotherPlanThanKnown_RaisesCustomerTypeChanged()
        {
            await _standIn.LogIn("free@example.test", "Free-Pass1");
            var backend = new BackendSynchronousRequestsService(new BaseWebService(_standIn.Config), _standIn.Config, new CommandLine());
            var customerInfo = new CustomerInfoProvider(_standIn.Config, backend);
            // Seeds a premium plan so that the Freemium answer from the backend counts as a
            // change.
            customerInfo.UpdateData(new CustomerData { ClientType = "PREMIUM" }, EventPart.Empty); // the plan known so far
            var changedTo = new List<CustomerType>();
            customerInfo.CustomerTypeChanged += (_, e) => changedTo.Add(e.Data.GetCustomerType());

            backend.StartupStart();
            await customerInfo.BackendUpdate();
            backend.StartupFinished();

            // Exactly one event is raised, and it carries the Freemium tier.
            Assert.Equal(CustomerType.Freemium, Assert.Single(changedTo));
        }
    }
}
