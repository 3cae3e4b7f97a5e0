/*
 * Tests three subscription repositories that share one core: subscriptions, their billing records
 * and scheduled change requests. Each test seeds a few rows under a random merchant, including
 * rows a query should skip: a cancelled subscription, failed billing records and a failed change
 * request. It then checks due-date queries, paging, status counts and revenue sums against totals
 * worked out by hand.
 */
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Data.Repositories.Biz.Subscriptions;

namespace TorroZo.Data.Repositories.Tests.Biz;

public class SubscriptionTests
{
    private readonly OeCore _core = TestDatabase.NewCore();
    private readonly DbObjectId _merchant = DbObjectId.NewId();

    [Fact]
    public async Task SubscriptionLifecycleAndStatistics()
    {
        var subscriptions = new SubscriptionRepository(_core);
        var customer = DbObjectId.NewId();
        var now = DateTime.UtcNow;
        // Uses the default status, which counts as active; billing fell due a day ago.
        var monthly = await subscriptions.CreateAsync(new Subscription { OwnerMerchantId = _merchant, SubscriptionNumber = "SUB-1", CustomerId = customer, BillingPeriod = BillingCyclePeriod.Monthly, RecurringAmount = 10, NextBillingDateUtc = now.AddDays(-1) });
        // A trial ending in two days, with billing due two days ago.
        var trial = await subscriptions.CreateAsync(new Subscription { OwnerMerchantId = _merchant, SubscriptionNumber = "SUB-2", CustomerId = customer, Status = SubscriptionStatus.Trialing, TrialEndUtc = now.AddDays(2), NextBillingDateUtc = now.AddDays(-2) });
        // Cancelled and due three days ago. It is the earliest due of all, yet it is left out of
        // billing and of the revenue figure.
        await subscriptions.CreateAsync(new Subscription { OwnerMerchantId = _merchant, Status = SubscriptionStatus.Cancelled, NextBillingDateUtc = now.AddDays(-3), BillingPeriod = BillingCyclePeriod.Monthly, RecurringAmount = 99 });

        // Due subscriptions come out by earliest NextBillingDateUtc: the trial (−2 days) before
        // monthly (−1 day), with the cancelled one skipped.
        Assert.Equal([trial.Id, monthly.Id], (await subscriptions.GetSubscriptionsDueForBillingAsync(now)).Select(s => s.Id));
        // A 3-day window catches the trial that ends in 2 days.
        Assert.Equal(trial.Id, (await subscriptions.GetExpiringTrialsAsync(3)).Single().Id);
        // Monthly and trial are counted; the cancelled subscription is not.
        Assert.Equal(2, await subscriptions.CountActiveSubscriptionsAsync(_merchant));
        // The customer owns two subscriptions (the cancelled one has no CustomerId), so page 2 of
        // size 1 holds one row and the total is 2.
        var (page, total) = await subscriptions.QuerySubscriptionsAsync(_merchant, customerId: customer, page: 2, pageSize: 1);
        Assert.Equal((1, 2L), (page.Count, total));

        trial.Status = SubscriptionStatus.PastDue;
        await subscriptions.UpdateAsync(trial);
        Assert.Equal(trial.Id, (await subscriptions.GetByStatusAsync(SubscriptionStatus.PastDue, _merchant)).Single().Id);
        var stats = await subscriptions.GetStatisticsAsync(_merchant);
        // After the trial turns past due the figures are: 3 total, 1 active (monthly), 0 trialing,
        // 1 past due, 1 cancelled. Monthly revenue is 10 from the monthly plan alone; the
        // cancelled plan's 99 is left out.
        Assert.Equal((3, 1, 0, 1, 1, 10m), (stats.TotalSubscriptions, stats.ActiveSubscriptions, stats.TrialingSubscriptions, stats.PastDueSubscriptions, stats.CancelledSubscriptions, stats.TotalMonthlyRecurringRevenue));
        Assert.True(await subscriptions.DeleteAsync(monthly.Id, _merchant));
    }

    [Fact]
    public async Task BillingRecordsAreRetriedAndSummed()
    {
        var billing = new SubscriptionBillingRecordRepository(_core);
        var subscription = DbObjectId.NewId();
        var now = DateTime.UtcNow;
        var period = (Start: new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), End: new DateTime(2025, 2, 1, 0, 0, 0, DateTimeKind.Utc));
        // Only this record carries the period looked up at the second assertion.
        await billing.CreateAsync(new SubscriptionBillingRecord { OwnerMerchantId = _merchant, SubscriptionId = subscription, BillingDate = now, Amount = 10, Status = BillingStatus.Successful, PeriodStartUtc = period.Start, PeriodEndUtc = period.End });
        await billing.CreateAsync(new SubscriptionBillingRecord { OwnerMerchantId = _merchant, SubscriptionId = subscription, BillingDate = now, Amount = 30, Status = BillingStatus.Successful });
        // Failed after one attempt, with its retry due an hour ago, so it is returned for retry.
        var failed = await billing.CreateAsync(new SubscriptionBillingRecord { OwnerMerchantId = _merchant, BillingDate = now, Amount = 5, Status = BillingStatus.Failed, AttemptCount = 1, NextRetryDateUtc = now.AddHours(-1) });
        // Also failed and due, but after three attempts; the retry query leaves it out.
        await billing.CreateAsync(new SubscriptionBillingRecord { OwnerMerchantId = _merchant, BillingDate = now, Status = BillingStatus.Failed, AttemptCount = 3, NextRetryDateUtc = now.AddHours(-1) });

        Assert.Equal(failed.Id, (await billing.GetFailedRecordsForRetryAsync(now)).Single().Id);
        Assert.NotNull(await billing.GetBySubscriptionAndPeriodAsync(subscription, period.Start, period.End));
        // Revenue sums successful records only: 10 + 30 = 40, with the failed 5 excluded.
        Assert.Equal(40m, await billing.GetTotalRevenueAsync(_merchant, now.AddMinutes(-1), now.AddMinutes(1)));
        var stats = await billing.GetStatisticsAsync(_merchant, now.AddMinutes(-1), now.AddMinutes(1));
        // The average runs over successful billings: 40 / 2 = 20.
        Assert.Equal((4, 2, 2, 40m, 20m), (stats.TotalBillings, stats.SuccessfulBillings, stats.FailedBillings, stats.TotalRevenue, stats.AverageTransactionValue));
    }

    [Fact]
    public async Task ChangeRequestsComeDueAndAreCounted()
    {
        var changes = new SubscriptionChangeRequestRepository(_core);
        var subscription = DbObjectId.NewId();
        var due = await changes.CreateAsync(new SubscriptionChangeRequest { OwnerMerchantId = _merchant, SubscriptionId = subscription, ChangeType = SubscriptionChangeType.Upgrade, ScheduledEffectiveDateUtc = DateTime.UtcNow.AddDays(-1) });
        var later = await changes.CreateAsync(new SubscriptionChangeRequest { OwnerMerchantId = _merchant, SubscriptionId = subscription, ChangeType = SubscriptionChangeType.Downgrade, ScheduledEffectiveDateUtc = DateTime.UtcNow.AddDays(1) });
        // A failed request with no subscription and the default change type.
        await changes.CreateAsync(new SubscriptionChangeRequest { OwnerMerchantId = _merchant, Status = SubscriptionChangeStatus.Failed });

        // Only requests whose scheduled date has passed are returned: "later" lies a day ahead,
        // and the third request has failed.
        Assert.Equal(due.Id, (await changes.GetPendingChangesAsync()).Single().Id);
        // Per subscription, both pending requests come back in effective-date order, including the
        // one still in the future.
        Assert.Equal([due.Id, later.Id], (await changes.GetPendingBySubscriptionIdAsync(subscription, _merchant)).Select(r => r.Id));
        due.Status = SubscriptionChangeStatus.Completed;
        await changes.UpdateAsync(due);
        Assert.Equal(SubscriptionChangeStatus.Completed, (await changes.GetByIdAsync(due.Id, _merchant)).Status);
        var stats = await changes.GetStatisticsAsync(_merchant);
        // After "due" is completed there is 1 pending (later), 1 completed and 1 failed. Upgrades
        // total 2 because the failed request's default change type counts as an upgrade; there is
        // 1 downgrade.
        Assert.Equal((3, 1, 1, 0, 1, 2, 1), (stats.TotalRequests, stats.PendingRequests, stats.CompletedRequests, stats.CancelledRequests, stats.FailedRequests, stats.TotalUpgrades, stats.TotalDowngrades));
        await changes.DeleteAsync(later.Id, _merchant);
        // Only "due" remains for the subscription.
        Assert.Single(await changes.GetBySubscriptionIdAsync(subscription, _merchant));
    }
}
