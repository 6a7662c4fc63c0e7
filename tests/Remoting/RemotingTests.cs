using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Remoting;
using Xunit;

namespace Tests.RemotingLayer
{
    [Contract(1)]
    public interface IItem
    {
        [Member(1)] string Name { get; set; }
        [Member(2)] int Count { get; set; }
    }

    [ConstructClass(ConstructType.Output)]
    public class Item : IItem
    {
        public string Name { get; set; }
        public int Count { get; set; }
    }

    public delegate void ItemEvent(IItem item);

    public class Shop : RemotableService
    {
        public Shop(IServerTransport transport, string name) : base(transport, name, true) { }
        public event ItemEvent ItemAdded;
        public IItem Make(string name, int count) => new Item { Name = name, Count = count };
        public async Task<string> EchoAsync(string text) { await Task.Yield(); return text + "!"; }
        public string Pick(int a) => "one";
        public string Pick(int a, int b) => "two";
        public void Fail() => throw new InvalidOperationException("no stock");
        public void Add(string name) => ItemAdded?.Invoke(new Item { Name = name, Count = 1 });
        public Counter NewCounter() => new Counter(Transport);
    }

    [HasSurrogateType(typeof(CounterProxy))]
    public class Counter : RemotableService
    {
        int n;
        public Counter(IServerTransport transport) : base(transport, "counter", false) { }
        public int Next() => ++n;
    }

    [ConstructClass(ConstructType.RemotableForm)]
    public class CounterProxy : Remotable
    {
        public static implicit operator CounterProxy(Counter counter) => new CounterProxy { ContractID = counter.ContractID };
        public int Next() => DoRemoteFunction<int>(GetMemberName("Next"));
    }

    /// <summary>Client proxy written the way the project's proxies are.</summary>
    public class ShopClient : Remotable
    {
        public ShopClient(string name, IClientTransport transport) : base(name, transport) { }

        public event ItemEvent ItemAdded
        {
            add => base.SubscribeEvent(value, nameof(ItemAdded));
            remove => base.UnsubscribeEvent(value, nameof(ItemAdded));
        }

        public IItem Make(string name, int count) => DoRemoteFunction<IItem>(GetMemberName(nameof(Make)), name, count);
        public Task<string> EchoAsync(string text) => DoRemoteFunctionAsync<string>(GetMemberName(nameof(EchoAsync)), new object[] { text });
        public string Pick(params object[] args) => DoRemoteFunction<string>(GetMemberName(nameof(Pick)), args);
        public void Fail() => DoRemoteFunction(GetMemberName(nameof(Fail)));
        public void Add(string name) => DoRemoteFunction(GetMemberName(nameof(Add)), name);
        public CounterProxy NewCounter() => DoRemoteFunction<CounterProxy>(GetMemberName(nameof(NewCounter)));
    }

    public class RemotingTests
    {
        readonly LoopbackTransport wire = new LoopbackTransport();

        public RemotingTests() => ContractHelper.Init(ConstructType.None, new[] { typeof(RemotingTests).Assembly });

        ShopClient Open(Shop shop) => new ShopClient(shop.ContractID, wire.Client);

        [Fact]
        public async Task Call_returns_the_service_result_sync_and_async()
        {
            using var shop = new Shop(wire.Server, "shop-call");
            var client = Open(shop);
            IItem item = client.Make("bolt", 3);
            Assert.IsType<Item>(item);
            Assert.Equal(("bolt", 3), (item.Name, item.Count));
            Assert.Equal("hi!", await client.EchoAsync("hi"));
        }

        [Fact]
        public void Event_raised_by_the_service_reaches_the_subscribed_handlers_first_called_first()
        {
            using var shop = new Shop(wire.Server, "shop-event");
            var client = Open(shop);
            var seen = new List<string>();
            client.ItemAdded += item => seen.Add(item.Name);
            client.SubscribeEventFirstCalled(nameof(Shop.ItemAdded), new Action(() => seen.Add("first")));
            client.Add("nut");
            Assert.Equal(new[] { "first", "nut" }, seen);
        }

        [Fact]
        public void Exception_on_the_service_comes_back_to_the_caller()
        {
            using var shop = new Shop(wire.Server, "shop-fail");
            var e = Assert.Throws<InvalidOperationException>(() => Open(shop).Fail());
            Assert.Equal("no stock", e.Message);
        }

        [Fact]
        public void Call_to_an_unregistered_service_gives_ServiceNotFoundException()
        {
            var shop = new Shop(wire.Server, "shop-gone");
            shop.Dispose();
            Assert.Throws<ServiceNotFoundException>(() => Open(shop).Make("x", 1));
        }

        [Fact]
        public void Dispatch_picks_the_overload_by_argument_count_and_fails_on_a_count_that_matches_none()
        {
            using var shop = new Shop(wire.Server, "shop-pick");
            var client = Open(shop);
            Assert.Equal("one", client.Pick(1));
            Assert.Equal("two", client.Pick(1, 2));
            Assert.Throws<MissingMethodException>(() => client.Pick());
        }

        [Fact]
        public void Live_service_in_a_result_arrives_as_its_surrogate_proxy_with_the_transport_attached()
        {
            using var shop = new Shop(wire.Server, "shop-counter");
            var counter = Open(shop).NewCounter();
            Assert.Same(wire.Client, counter.Transport);
            counter.Next();
            Assert.Equal(2, counter.Next());
        }
    }
}
