/*
 * Gives DbCentre its typed query properties for accounts, platform, security, communications,
 * payments and system entities. Each property is expression-bodied, so every read calls the shared
 * Query<T>() again, and the closed entity type is all that tells the properties apart. The using
 * aliases bind MerchantAccount, AppToken and User to TorroZo.Common.Accounts, and they take
 * precedence over same-named types in the imported namespaces.
 */
using TorroZo.Common.Biz.Customers;
using TorroZo.Common.Communications;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Payments;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Common.System;
using MerchantAccount = TorroZo.Common.Accounts.MerchantAccount;
using AppToken = TorroZo.Common.Accounts.AppToken;
using User = TorroZo.Common.Accounts.User;

namespace TorroZo.Restme.MongoDb.DB;

/// <summary>Queries of the accounts, platform, security, communications, payments and system areas.</summary>
public partial class DbCentre
{
    // Account model with long ids.
    public IMongoQuery<MerchantAccount> Accounts => Query<MerchantAccount>();
    /// <summary>
    /// User and AppToken resolve through the aliases to TorroZo.Common.Accounts, the same namespace
    /// as MerchantAccount above.
    /// </summary>
    public IMongoQuery<User> Users => Query<User>();
    public IMongoQuery<AppToken> AppTokens => Query<AppToken>();

    /// <summary>
    /// Merchant, Contact, SocialIdentity and Customer come from the imported namespaces, not
    /// through the aliases.
    /// </summary>
    public IMongoQuery<Merchant> Merchants => Query<Merchant>();
    public IMongoQuery<Contact> Contacts => Query<Contact>();
    public IMongoQuery<SocialIdentity> SocialIdentities => Query<SocialIdentity>();
    public IMongoQuery<Customer> Customers => Query<Customer>();
    /// <summary>
    /// Customer groups are the generic Tag with CustomerGroupData, so only Tag's type argument
    /// separates this query from the other Tag&lt;&gt; queries such as brands and product tags.
    /// </summary>
    public IMongoQuery<Tag<CustomerGroupData>> CustomerGroups => Query<Tag<CustomerGroupData>>();

    public IMongoQuery<AppClient> AppClients => Query<AppClient>();

    /// <summary>
    /// The property shares its type's name; C# allows a member named after its type, and both the
    /// property and the type stay reachable through that name.
    /// </summary>
    public IMongoQuery<AuthCredentials> AuthCredentials => Query<AuthCredentials>();
    public IMongoQuery<Permission> Permissions => Query<Permission>();
    public IMongoQuery<PermissionGroup> PermissionGroups => Query<PermissionGroup>();
    public IMongoQuery<PermissionAuditLog> PermissionAuditLogs => Query<PermissionAuditLog>();
    public IMongoQuery<RolePermissionTemplate> RolePermissionTemplates => Query<RolePermissionTemplate>();
    public IMongoQuery<StaffImpersonationPermission> StaffImpersonationPermissions => Query<StaffImpersonationPermission>();

    public IMongoQuery<EmailAccount> EmailAccounts => Query<EmailAccount>();
    public IMongoQuery<EmailMessage> EmailMessages => Query<EmailMessage>();

    public IMongoQuery<PaymentSolution> PaymentSolutions => Query<PaymentSolution>();
    public IMongoQuery<SystemSetting> SystemSettings => Query<SystemSetting>();
}
