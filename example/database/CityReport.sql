SELECT Name FROM Customer WHERE City = @City ORDER BY Name;
SELECT City, COUNT(*) AS Customers FROM Customer GROUP BY City ORDER BY City;
