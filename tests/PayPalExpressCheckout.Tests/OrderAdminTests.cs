/*
 * Drives the plugin's order operations end to end through the admin area and checks each one
 * against the record the fixture's PayPal server keeps. Three tests pay for a cart with the PayPal
 * button through the shared StoreFixture, post the admin Capture, Refund, PartiallyRefund or Void
 * action, and then reload the order from the host's services. One test changes the additional fee
 * on the Configure page and reads the PayPal order total. The last test calls the payment
 * processor directly with an in-memory session.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Xunit;

namespace PayPalExpressCheckout.Tests;

/// <summary>
/// Through the collection, xUnit gives every test the single StoreFixture and runs these tests one
/// at a time with WebhookTests, so hosts, orders and plugin settings are shared between them.
/// </summary>
[Collection(nameof(StoreCollection))]
public class OrderAdminTests
{
    private readonly StoreFixture _store;

    public OrderAdminTests(StoreFixture store) => _store = store;

    /// <summary>
    /// Admin actions end in a redirect, and the fixture's browser does not follow it, so a 302 is
    /// the only success signal. The form carries amountToRefund only when one is given.
    /// </summary>
    private static async Task PostAsync(HttpClient admin, string url, string amountToRefund = null)
    {
        var form = new FormUrlEncodedContent(amountToRefund == null ? new Dictionary<string, string>() : new() { ["amountToRefund"] = amountToRefund });
        using var response = await admin.PostAsync(url, form);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    /// <summary>
    /// Each call resolves IOrderService in a new scope, so the notes are read fresh from the store
    /// rather than from a cached context.
    /// </summary>
    private Task<IList<Nop.Core.Domain.Orders.OrderNote>> NotesAsync(int orderId) =>
        _store.WithServiceAsync<IOrderService, IList<Nop.Core.Domain.Orders.OrderNote>>(orders => orders.GetOrderNotesByOrderIdAsync(orderId));

    [Fact]
    public async Task Admin_captures_the_authorization_then_refunds_it_at_PayPal()
    {
        var (orderId, _) = await _store.PayWithPayPalAsync();
        // The authorization id is read before capturing, because the capture check later looks up
        // that authorization's status at PayPal.
        var authorizationId = (await _store.OrderAsync(orderId)).AuthorizationTransactionId;
        using var admin = await _store.AdminAsync();

        await PostAsync(admin, $"/Admin/Order/Capture/{orderId}");
        var order = await _store.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // The capture is looked up at PayPal by the id the plugin stored on the order. It must
        // cover the whole 30.00 and leave the authorization CAPTURED.
        var capture = _store.PayPalStore.Captures[order.CaptureTransactionId];
        Assert.Equal("COMPLETED", (string)capture["status"]);
        Assert.Equal("30.00", (string)capture["amount"]["value"]);
        Assert.Equal("CAPTURED", (string)_store.PayPalStore.Authorizations[authorizationId]["status"]);

        // With no amountToRefund, the whole captured 30.00 is refunded, and the capture at PayPal
        // turns REFUNDED.
        await PostAsync(admin, $"/Admin/Order/Refund/{orderId}");
        order = await _store.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.Refunded, order.PaymentStatus);
        Assert.Equal(30m, order.RefundedAmount);
        Assert.Equal("REFUNDED", (string)_store.PayPalStore.Captures[order.CaptureTransactionId]["status"]);
    }

    [Fact]
    public async Task Partial_refunds_add_up_at_PayPal_which_refuses_more_than_was_captured()
    {
        var (orderId, _) = await _store.PayWithPayPalAsync();
        using var admin = await _store.AdminAsync();
        await PostAsync(admin, $"/Admin/Order/Capture/{orderId}");
        var captureId = (await _store.OrderAsync(orderId)).CaptureTransactionId;

        await PostAsync(admin, $"/Admin/Order/PartiallyRefund/{orderId}", "10");
        var order = await _store.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        Assert.Equal(10m, order.RefundedAmount);
        Assert.Equal("PARTIALLY_REFUNDED", (string)_store.PayPalStore.Captures[captureId]["status"]);

        //the shop owner refunds 15.00 more on PayPal's site: 5.00 is left there, 20.00 for the shop
        using (var paypal = new HttpClient())
            (await paypal.PostAsync($"{_store.PayPalUrl}/standin/captures/{captureId}/refund?amount=15.00", null)).EnsureSuccessStatusCode();

        // The shop still counts 30 - 10 = 20 as refundable, but PayPal has only 30 - 10 - 15 = 5
        // left. The second 10 is therefore refused, and the refusal shows up only as an order
        // note. The order's RefundedAmount stays at 10, and the admin still gets its redirect.
        await PostAsync(admin, $"/Admin/Order/PartiallyRefund/{orderId}", "10");
        order = await _store.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.PartiallyRefunded, order.PaymentStatus);
        Assert.Equal(10m, order.RefundedAmount);
        Assert.Contains(await NotesAsync(orderId), note => note.Note.StartsWith("Unable to partially refund order"));
        Assert.Equal("PARTIALLY_REFUNDED", (string)_store.PayPalStore.Captures[captureId]["status"]);
    }

    [Fact]
    public async Task Admin_voids_the_authorization_at_PayPal()
    {
        var (orderId, _) = await _store.PayWithPayPalAsync();
        using var admin = await _store.AdminAsync();

        await PostAsync(admin, $"/Admin/Order/Void/{orderId}");
        var order = await _store.OrderAsync(orderId);
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
        Assert.Equal("VOIDED", (string)_store.PayPalStore.Authorizations[order.AuthorizationTransactionId]["status"]);

        // A capture after a void still answers with a redirect, so only the unchanged Voided
        // status shows that it was refused.
        await PostAsync(admin, $"/Admin/Order/Capture/{orderId}");
        Assert.Equal(PaymentStatus.Voided, (await _store.OrderAsync(orderId)).PaymentStatus);
    }

    /// <summary>
    /// The cart totals 30.00 before the fee. A fixed fee of 2 gives 30 + 2 = 32.00. A fee of 10
    /// taken as a percentage gives 30 + 30 × 10% = 33.00.
    /// </summary>
    [Theory]
    [InlineData("2", "false", "32.00")]
    [InlineData("10", "true", "33.00")]
    public async Task Additional_fee_fixed_or_percentage_is_charged_at_PayPal(string fee, string percentage, string expectedTotal)
    {
        using var admin = await _store.AdminAsync();
        await _store.ConfigureAsync(admin, "save", ("AdditionalFee", fee), ("AdditionalFeePercentage", percentage));
        try
        {
            using var guest = _store.Browser();
            (await guest.PostAsync("/cart/add/1", null)).Dispose();
            var paypalOrderId = (string)(await StoreFixture.CreatePaymentAsync(guest))["paymentID"];
            await StoreFixture.ShippingAddressChangeAsync(guest, paypalOrderId);

            // The PayPal order's amount is read only after the shipping-address change that the
            // button's script posts.
            Assert.Equal(expectedTotal, (string)_store.PayPalStore.Orders[paypalOrderId]["purchase_units"][0]["amount"]["value"]);
        }
        finally
        {
            // The fee settings go back to zero and fixed even when the assert fails, because every
            // later test in the shared fixture sees the same settings.
            await _store.ConfigureAsync(admin, "save", ("AdditionalFee", "0"), ("AdditionalFeePercentage", "false"));
        }
    }

    [Fact]
    public async Task ProcessPayment_takes_the_PayPal_transaction_from_the_session_and_refuses_without_one()
    {
        using var scope = _store.Host.Services.CreateScope();
        // The processor is resolved from this scope and reads the session through
        // IHttpContextAccessor. A hand-built context carrying MemorySession is set on the accessor
        // so that read finds the test's session.
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        var session = new MemorySession();
        accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        accessor.HttpContext.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
        try
        {
            var processor = await scope.ServiceProvider.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(StoreFixture.PluginSystemName);

            // With no transaction stored in the session, the payment is refused.
            var refused = await processor.ProcessPaymentAsync(new ProcessPaymentRequest { OrderGuid = Guid.NewGuid() });
            Assert.False(refused.Success);

            // The stored JSON holds the numeric NewPaymentStatus, and the asserts below expect it
            // to come back as PaymentStatus.Authorized along with the AUTH1 id.
            session.SetString("PayPalExpressCheckout.PaymentTransaction",
                "{\"AuthorizationTransactionId\":\"AUTH1\",\"AvsResult\":\"Y\",\"NewPaymentStatus\":20}");
            var taken = await processor.ProcessPaymentAsync(new ProcessPaymentRequest { OrderGuid = Guid.NewGuid() });
            Assert.True(taken.Success);
            Assert.Equal("AUTH1", taken.AuthorizationTransactionId);
            Assert.Equal(PaymentStatus.Authorized, taken.NewPaymentStatus);
            // The processor removes the session entry once it has used it. As the first call
            // showed, a second payment in the same session would then be refused.
            Assert.Empty(session.Keys);
        }
        finally
        {
            // The accessor is reset so that later code resolving it does not pick up this
            // hand-built context.
            accessor.HttpContext = null;
        }
    }

    /// <summary>
    /// This ISession keeps its values in a dictionary. It is always available, and loading or
    /// committing does nothing. Keys shows the live key set, which is what the emptiness check
    /// reads.
    /// </summary>
    private sealed class MemorySession : ISession
    {
        private readonly Dictionary<string, byte[]> _values = new();
        public bool IsAvailable => true;
        public string Id => "test";
        public IEnumerable<string> Keys => _values.Keys;
        public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task CommitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public bool TryGetValue(string key, out byte[] value) => _values.TryGetValue(key, out value);
        public void Set(string key, byte[] value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
        public void Clear() => _values.Clear();
    }
}
