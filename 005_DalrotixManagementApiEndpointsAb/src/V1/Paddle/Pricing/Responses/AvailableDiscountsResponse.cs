/*
 * Read-only snapshot for offering discounts. It holds an Error flag, owner contact details, and a
 * flag for a caller who is not the subscription owner. It also covers the current plan's price,
 * discount, currency, payment price and next bill date, along with monthly and yearly alternatives
 * showing prices, savings and discounts. Numeric fields are non-nullable and default to zero, so
 * an unset figure reads as zero rather than missing.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Paddle.Pricing.Responses
{
    public sealed class AvailableDiscountsResponse
    {
        public bool Error { get; init; }
        public string? OwnerName { get; init; }
        public string? OwnerEmail { get; init; }
        public bool NotSubscriptionOwner { get; init; }
        public int SubscriptionId { get; init; }
        public int LicenseType { get; init; }
        public bool AlreadyOnDiscountedSubscription { get; init; }
        public bool IsCurrentPlanYearly { get; init; }
        public bool IsCurrentPlanDiscountable { get; init; }
        public int CurrentPlanId { get; init; }
        public decimal CurrentPlanPrice { get; init; }
        public decimal CurrentPlanDiscount { get; init; }
        public string? CurrentPlanCurrency { get; init; }
        public string? CurrentPlanCurrencySymbol { get; init; }
        public decimal CurrentPlanPaymentPrice { get; init; }
        public DateTime CurrentPlanNextBillDate { get; init; }
        public int MonthlyPlanId { get; init; }
        public decimal MonthlyPlanPrice { get; init; }
        public decimal MonthlyPlanSaving { get; init; }
        public decimal MonthlyPlanDiscount { get; init; }
        public int YearlyPlanId { get; init; }
        public decimal YearlyPlanPrice { get; init; }
        public decimal YearlyPlanMonthlyPrice { get; init; }
        public decimal YearlyPlanSaving { get; init; }
        public decimal YearlyPlanDiscount { get; init; }
    }
}
