using System.ComponentModel.DataAnnotations;

namespace Models
{
}
