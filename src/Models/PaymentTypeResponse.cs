/*
 * Wraps a list of PaymentTypeDto entries in one response record.
 */
using System.Collections.Generic;

namespace SyreLia.Models
{
    public record PaymentTypeResponse(
        List<PaymentTypeDto> PaymentTypes);
}
