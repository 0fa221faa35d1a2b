/* Stand-in for PayPal's JavaScript button SDK (sdk/js), served by the PayPal stand-in at /sdk/js.
   Buttons render plain <button>s; approval happens in an in-page dialog that talks to the stand-in's
   /standin/* endpoints (CORS open). Namespace: the script tag's data-namespace, default "paypal". */
(function () {
    'use strict';
    var script = document.currentScript || (function () {
        var all = document.querySelectorAll('script[src*="/sdk/js"]');
        return all[all.length - 1];
    })();
    var ns = (script && script.getAttribute('data-namespace')) || 'paypal';
    var src = new URL(script ? script.src : '/sdk/js', location.href);
    var base = src.origin;
    var currency = src.searchParams.get('currency') || 'USD';
    var FUNDING = { PAYPAL: 'paypal', VENMO: 'venmo', PAYLATER: 'paylater', CARD: 'card', CREDIT: 'credit' };
    var LABELS = { paypal: 'PayPal', venmo: 'Venmo', paylater: 'Pay Later', card: 'Debit or Credit Card', credit: 'PayPal Credit' };
    var ERRORS = {
        ADDRESS_ERROR: 'Your order can\'t be shipped to this address.',
        COUNTRY_ERROR: 'Your order can\'t be shipped to this country.',
        STATE_ERROR: 'Your order can\'t be shipped to this state.',
        ZIP_ERROR: 'Your order can\'t be shipped to this zip.',
        METHOD_UNAVAILABLE: 'The shipping method you chose is unavailable. To continue, choose another way to get your order.',
        STORE_UNAVAILABLE: 'Part of your order isn\'t available at this store.'
    };
    var FIELDS = [['email', 'Email'], ['given_name', 'First name'], ['surname', 'Last name'], ['phone', 'Phone'],
        ['address_line_1', 'Address'], ['admin_area_2', 'City'], ['admin_area_1', 'State'], ['postal_code', 'Postal code'], ['country_code', 'Country code']];

    function api(method, path, body) {
        return fetch(base + path, {
            method: method,
            headers: body ? { 'Content-Type': 'application/json' } : {},
            body: body ? JSON.stringify(body) : undefined
        }).then(function (response) {
            return response.text().then(function (text) {
                var data = text ? JSON.parse(text) : null;
                if (!response.ok) {
                    var error = new Error((data && data.details && data.details[0] && data.details[0].description) || (data && data.message) || ('HTTP ' + response.status));
                    error.data = data;
                    throw error;
                }
                return data;
            });
        });
    }

    function el(tag, attrs, text) {
        var node = document.createElement(tag);
        Object.keys(attrs || {}).forEach(function (key) { node.setAttribute(key, attrs[key]); });
        if (text) node.textContent = text;
        return node;
    }

    function container(target) {
        var node = typeof target === 'string' ? document.querySelector(target) : target;
        if (!node) throw new Error('Document is ready and element ' + target + ' does not exist');
        return node;
    }

    function rejecter() {
        var state = { message: null };
        state.reject = function (message) { state.message = message || ERRORS.ADDRESS_ERROR; return Promise.resolve(); };
        return state;
    }

    // the buyer's approval dialog: address fields, shipping options, amount, Approve / Cancel
    async function dialog(opts, source, id, isSubscription) {
        var path = (isSubscription ? '/standin/subscriptions/' : '/standin/orders/') + encodeURIComponent(id);
        var buyer = await api('GET', path + '/buyer');
        var overlay = el('div', { 'class': 'paypal-standin-overlay', style: 'position:fixed;top:0;left:0;right:0;bottom:0;background:rgba(0,0,0,.5);z-index:2147483647;display:flex;align-items:center;justify-content:center' });
        var box = el('div', { 'class': 'paypal-standin-dialog', role: 'dialog', style: 'background:#fff;padding:16px;width:380px;font:14px sans-serif' });
        var inputs = {};
        box.appendChild(el('h3', null, isSubscription ? 'Subscribe with PayPal' : 'Pay with PayPal'));
        FIELDS.forEach(function (field) {
            var label = el('label', { style: 'display:block' }, field[1] + ' ');
            inputs[field[0]] = el('input', { name: field[0] });
            inputs[field[0]].value = buyer[field[0]] || '';
            label.appendChild(inputs[field[0]]);
            box.appendChild(label);
        });
        var options = el('div', { 'class': 'paypal-standin-options' });
        var amount = el('p', { 'class': 'paypal-standin-amount' });
        var error = el('p', { 'class': 'paypal-standin-error', style: 'color:#c00' });
        var approve = el('button', { type: 'button', 'class': 'paypal-standin-approve' }, 'Approve');
        var cancel = el('button', { type: 'button', 'class': 'paypal-standin-cancel' }, 'Cancel');
        [options, amount, error, approve, cancel].forEach(function (node) { box.appendChild(node); });
        overlay.appendChild(box);
        document.body.appendChild(overlay);
        var selected = buyer.shipping_option_id || null;

        function showError(message) {
            error.textContent = message || '';
            approve.disabled = !!message;
        }

        async function refresh() {
            var resource = await api('GET', path);
            var unit = resource.purchase_units ? resource.purchase_units[0] : null;
            var money = unit ? unit.amount : null;
            amount.textContent = money ? 'Total: ' + money.value + ' ' + money.currency_code : '';
            options.innerHTML = '';
            ((unit && unit.shipping && unit.shipping.options) || []).forEach(function (option) {
                var label = el('label', { style: 'display:block' });
                var radio = el('input', { type: 'radio', name: 'paypal-standin-option', value: option.id });
                radio.checked = !!option.selected;
                if (option.selected) selected = option.id;
                radio.addEventListener('change', function () { optionChanged(option).catch(fail); });
                label.appendChild(radio);
                label.appendChild(document.createTextNode(' ' + option.label + ' ' + (option.amount ? option.amount.value + ' ' + option.amount.currency_code : '')));
                options.appendChild(label);
            });
        }

        async function addressChanged() {
            if (isSubscription || !opts.onShippingAddressChange) return refresh();
            var actions = rejecter();
            await opts.onShippingAddressChange({
                orderID: id,
                shippingAddress: { city: inputs.admin_area_2.value, state: inputs.admin_area_1.value, countryCode: inputs.country_code.value, postalCode: inputs.postal_code.value },
                errors: ERRORS
            }, actions);
            showError(actions.message);
            await refresh();
        }

        async function optionChanged(option) {
            selected = option.id;
            if (!opts.onShippingOptionsChange) return refresh();
            var actions = rejecter();
            await opts.onShippingOptionsChange({
                orderID: id,
                selectedShippingOption: { id: option.id, label: option.label, type: option.type, amount: option.amount },
                errors: ERRORS
            }, actions);
            showError(actions.message);
            await refresh();
        }

        function fail(err) {
            showError(err && err.message ? err.message : String(err));
        }

        function close() {
            if (overlay.parentNode) overlay.parentNode.removeChild(overlay);
        }

        ['admin_area_2', 'admin_area_1', 'postal_code', 'country_code'].forEach(function (name) {
            inputs[name].addEventListener('change', function () { addressChanged().catch(fail); });
        });

        return new Promise(function (resolve, reject) {
            cancel.addEventListener('click', function () {
                close();
                Promise.resolve(opts.onCancel ? opts.onCancel({ orderID: id }) : null).then(resolve, reject);
            });
            approve.addEventListener('click', function () {
                var body = { shipping_option_id: selected };
                Object.keys(inputs).forEach(function (name) { body[name] = inputs[name].value; });
                api('POST', path + '/approve', body).then(function (resource) {
                    close();
                    var payer = resource.payer || resource.subscriber || {};
                    var data = { orderID: id, payerID: payer.payer_id, paymentSource: source };
                    if (isSubscription) data.subscriptionID = id;
                    var actions = {
                        redirect: function (url) { location.href = url; },
                        restart: function () { return dialog(opts, source, id, isSubscription); }
                    };
                    return opts.onApprove ? opts.onApprove(data, actions) : null;
                }, function (err) {
                    fail(err);
                    throw null;
                }).then(resolve, function (err) { if (err) reject(err); });
            });
            addressChanged().catch(fail);
        });
    }

    function Buttons(opts) {
        opts = opts || {};
        return {
            isEligible: function () { return true; },
            render: function (target) {
                try {
                    var node = container(target);
                } catch (err) {
                    return Promise.reject(err);
                }
                var source = opts.fundingSource || FUNDING.PAYPAL;
                var enabled = true;
                var button = el('button', { type: 'button', 'class': 'paypal-standin-button', 'data-funding-source': source }, LABELS[source] || source);
                button.addEventListener('click', function (event) {
                    event.preventDefault();
                    start().catch(function (err) {
                        if (opts.onError) opts.onError(err); else console.error(err);
                    });
                });
                async function start() {
                    var rejected = false;
                    if (opts.onClick) {
                        var result = await opts.onClick({ fundingSource: source }, {
                            resolve: function () { return Promise.resolve(); },
                            reject: function () { rejected = true; return Promise.resolve(); }
                        });
                        if (result === false || rejected) return;
                    }
                    if (!enabled) return;
                    var isSubscription = !!opts.createSubscription;
                    var id = isSubscription
                        ? await opts.createSubscription({ paymentSource: source }, {})
                        : await opts.createOrder({ paymentSource: source }, {});
                    if (!id) throw new Error('Expected an order id to be passed');
                    await dialog(opts, source, id, isSubscription);
                }
                node.appendChild(button);
                if (opts.onInit) {
                    opts.onInit({}, {
                        enable: function () { enabled = true; return Promise.resolve(); },
                        disable: function () { enabled = false; return Promise.resolve(); }
                    });
                }
                return Promise.resolve();
            }
        };
    }

    function Messages(opts) {
        opts = opts || {};
        return {
            render: function (target) {
                try {
                    var node = container(target);
                } catch (err) {
                    return Promise.reject(err);
                }
                var amount = parseFloat(opts.amount);
                node.appendChild(el('div', { 'class': 'paypal-standin-message' }, amount > 0
                    ? 'Pay later: 4 interest-free payments of ' + (amount / 4).toFixed(2) + ' ' + currency
                    : 'Pay later with PayPal'));
                return Promise.resolve();
            }
        };
    }

    window[ns] = {
        Buttons: Buttons,
        Messages: Messages,
        FUNDING: FUNDING,
        getFundingSources: function () { return Object.keys(FUNDING).map(function (key) { return FUNDING[key]; }); },
        isFundingEligible: function () { return true; }
    };
})();
