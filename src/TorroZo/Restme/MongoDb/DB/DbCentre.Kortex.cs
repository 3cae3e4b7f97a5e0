/*
 * Adds Kortex infrastructure queries to DbCentre: CDN, certificates, neuron configuration,
 * configuration sets, DNS zones and records, load balancing, proxies, and IP and security rules.
 * Eight entity types are reachable under two names each, a plain one and a Kortex-prefixed one,
 * and both call Query<T>() with the same type argument. ConfigurationSets, IpBlockRules and
 * SecurityRules have only the plain name.
 */
using TorroZo.Common.Kortex.Cdn;
using TorroZo.Common.Kortex.Configuration;
using TorroZo.Common.Kortex.Dns;
using TorroZo.Common.Kortex.LoadBalancing;
using TorroZo.Common.Kortex.Proxy;
using TorroZo.Common.Kortex.Security;

namespace TorroZo.Restme.MongoDb.DB;

/// <summary>Kortex queries. The Kortex* names return the same queries as the plain names.</summary>
public partial class DbCentre
{
    public IMongoQuery<CdnConfiguration> CdnConfigurations => Query<CdnConfiguration>();
    /// <summary>
    /// Both names route to Query&lt;CdnConfiguration&gt;(). When changing an entity type, change
    /// both lines of its pair so they keep the same type.
    /// </summary>
    public IMongoQuery<CdnConfiguration> KortexCdnConfigurations => Query<CdnConfiguration>();

    public IMongoQuery<Certificate> Certificates => Query<Certificate>();
    public IMongoQuery<Certificate> KortexCertificates => Query<Certificate>();

    public IMongoQuery<NeuronConfiguration> NeuronConfigurations => Query<NeuronConfiguration>();
    public IMongoQuery<NeuronConfiguration> KortexNeuronConfigurations => Query<NeuronConfiguration>();

    public IMongoQuery<NeuronApplication> NeuronApplications => Query<NeuronApplication>();
    public IMongoQuery<NeuronApplication> KortexNeuronApplications => Query<NeuronApplication>();

    /// <summary>
    /// ConfigurationSet has no Kortex-prefixed alias, unlike the pairs around it.
    /// </summary>
    public IMongoQuery<ConfigurationSet> ConfigurationSets => Query<ConfigurationSet>();

    public IMongoQuery<Zone> Zones => Query<Zone>();
    public IMongoQuery<Zone> KortexZones => Query<Zone>();

    public IMongoQuery<DnsRecord> DnsRecords => Query<DnsRecord>();
    public IMongoQuery<DnsRecord> KortexDnsRecords => Query<DnsRecord>();

    public IMongoQuery<LoadBalancingConfiguration> LoadBalancingConfigurations => Query<LoadBalancingConfiguration>();
    public IMongoQuery<LoadBalancingConfiguration> KortexLoadBalancingConfigurations => Query<LoadBalancingConfiguration>();

    public IMongoQuery<ProxyConfiguration> ProxyConfigurations => Query<ProxyConfiguration>();
    public IMongoQuery<ProxyConfiguration> KortexProxyConfigurations => Query<ProxyConfiguration>();

    /// <summary>
    /// IpBlockRules and SecurityRules are reachable only by these plain names.
    /// </summary>
    public IMongoQuery<IpBlockRule> IpBlockRules => Query<IpBlockRule>();
    public IMongoQuery<SecurityRule> SecurityRules => Query<SecurityRule>();
}
