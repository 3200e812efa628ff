/*
 * Holds sign-in account data: id, name, email, business, VAT and nonce fields, with count also
 * held as text. It also carries an optional list of saved payment tokens, each with card metadata.
 */
using System.Collections.Generic;


namespace elvezo.Model
{

    public class PaymentTokenMeta
    {
        public string? last4;
        public string? expiry_year;
        public string? expiry_month;
        public string? card_type;
    }

    public class PaymentToken
    {
        public string? token;
        public string? gateway_id;
        public PaymentTokenMeta? meta;
        /// <summary>
        /// Title and ToString build the same text. For example, card_type "Visa", last4 "4242" and
        /// gateway_id "gw" give "Visa(...4242) to gw". Both read meta's fields, so meta must be
        /// non-null before either is used.
        /// </summary>
        public string? Title { get => string.Format("{0}(...{1}) to {2}", meta.card_type, meta.last4, gateway_id); }
        public override string ToString()
        {
            return string.Format("{0}(...{1}) to {2}", meta.card_type, meta.last4, gateway_id);
        }
    }

    public class SignInInfo
    {
        public string? id;
        public string? username;
        public string? email;
        public string? first_name;
        public string? last_name;
        public string? business_name;
        public string? disp_name;
        public string? count;
        public string? vat_number;
        public string? nonce;
        public List<PaymentToken>? tokens;
    }
}
