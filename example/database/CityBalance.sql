SELECT TOTAL(Balance) FROM Customer WHERE City = @City;
